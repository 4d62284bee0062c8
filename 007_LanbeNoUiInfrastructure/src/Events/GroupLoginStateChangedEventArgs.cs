namespace LanbeNo.Ui.Infrastructure.Events
{
    using System;

    /// <summary>
    /// The user logged on to or off from a group.
    /// </summary>
    public class GroupLoginStateChangedEventArgs : EventArgs
    {
        public GroupLoginStateChangedEventArgs(IGroup group, bool loggedOn)
        {
            Group = group;
            LoggedOn = loggedOn;
        }

        public IGroup Group { get; }

        public bool LoggedOn { get; }
    }
}
