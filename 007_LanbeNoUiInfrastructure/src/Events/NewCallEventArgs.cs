namespace LanbeNo.Ui.Infrastructure.Events
{
    using System;

    /// <summary>
    /// Carries the new call exactly as passed; null is not rejected.
    /// </summary>
    public class NewCallEventArgs : EventArgs
    {
        public NewCallEventArgs(ICall newCall)
        {
            NewCall = newCall;
        }

        public ICall NewCall { get; }
    }
}
