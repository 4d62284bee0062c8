namespace LanbeNo.Ui.Infrastructure.Events
{
    using System;

    /// <summary>
    /// Carries the voicemail whose status changed; the status is read from it.
    /// </summary>
    public class VoicemailStatusChangedEventArgs : EventArgs
    {
        public VoicemailStatusChangedEventArgs(IVoicemail message)
        {
            Message = message;
        }

        public IVoicemail Message { get; }
    }
}
