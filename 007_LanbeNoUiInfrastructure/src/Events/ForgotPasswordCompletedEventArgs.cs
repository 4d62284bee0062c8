namespace LanbeNo.Ui.Infrastructure.Events
{
    using System;

    public class ForgotPasswordCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// Both flags are stored as given; neither is derived from the other.
        /// </summary>
        public ForgotPasswordCompletedEventArgs(bool success, bool wasCanceled)
        {
            Success = success;
            WasCanceled = wasCanceled;
        }

        public bool Success { get; }

        public bool WasCanceled { get; }
    }
}
