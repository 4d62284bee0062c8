namespace LanbeNo.Ui.Infrastructure.Events
{
    using System;

    /// <summary>
    /// Raised with the buddy that was added; the buddy is passed through unchecked.
    /// </summary>
    public class BuddyAddedEventArgs : EventArgs
    {
        public BuddyAddedEventArgs(IBuddy buddy)
        {
            Buddy = buddy;
        }

        public IBuddy Buddy { get; }
    }
}
