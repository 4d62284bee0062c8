namespace LanbeNo.Ui.Infrastructure.Events
{
    using System;

    /// <summary>
    /// The call profile selection moved from OldProfile to NewProfile.
    /// </summary>
    public class CallProfileSelectionChangedEventArgs : EventArgs
    {
        public CallProfileSelectionChangedEventArgs(ICallProfile oldProfile, ICallProfile newProfile)
        {
            OldProfile = oldProfile;
            NewProfile = newProfile;
        }

        public ICallProfile OldProfile { get; }

        public ICallProfile NewProfile { get; }
    }
}
