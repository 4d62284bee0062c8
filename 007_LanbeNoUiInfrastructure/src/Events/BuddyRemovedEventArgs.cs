namespace LanbeNo.Ui.Infrastructure.Events
{
    using System;

    /// <summary>
    /// Raised with the buddy that was removed; the buddy is passed through unchecked.
    /// </summary>
    public class BuddyRemovedEventArgs : EventArgs
    {
        public BuddyRemovedEventArgs(IBuddy buddy)
        {
            Buddy = buddy;
        }

        public IBuddy Buddy { get; }
    }
}
