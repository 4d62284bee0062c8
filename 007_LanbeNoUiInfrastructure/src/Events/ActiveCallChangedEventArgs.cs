namespace LanbeNo.Ui.Infrastructure.Events
{
    using System;

    /// <summary>
    /// The call that became the active one; null when no call is active.
    /// </summary>
    public class ActiveCallChangedEventArgs : EventArgs
    {
        public ActiveCallChangedEventArgs(ICall activeCall)
        {
            ActiveCall = activeCall;
        }

        public ICall ActiveCall { get; }
    }
}
