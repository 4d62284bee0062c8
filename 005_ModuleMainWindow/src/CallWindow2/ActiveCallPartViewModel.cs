using System.ComponentModel;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.CallWindow2
{
    /// <summary>
    /// The party the call window acts on: shows its name, address, picture, call time and
    /// verification state, following the member while it is the active one.
    /// </summary>
    public sealed class ActiveCallPartViewModel : CallPartBaseViewModel
    {
        private CallMemberViewModel _activeMember;
        private VerificationState _verificationState;

        public CallMemberViewModel ActiveCallPartyMember
        {
            get => _activeMember;
            set
            {
                var current = _activeMember;
                // Setting the same member again does nothing, so the handler is never attached
                // twice.
                if (ReferenceEquals(current, value))
                    return;

                // Unsubscribing keeps the previous member from updating this view once it is no
                // longer active.
                if (current != null)
                    current.PropertyChanged -= OnMember_PropertyChanged;

                _activeMember = value;
                if (value != null)
                    value.PropertyChanged += OnMember_PropertyChanged;

                // Copied after the switch, so a null member resets every shown field to its
                // default.
                CopyFromMember();
                OnPropertyChanged(nameof(ActiveCallPartyMember));
                OnPropertyChanged(nameof(HaveActiveCallParty));
            }
        }

        public bool HaveActiveCallParty => _activeMember != null;

        /// <summary>
        /// With no member, a zero duration is shown in the same format.
        /// </summary>
        public string Duration => _activeMember?.Duration ?? FormatDuration(System.TimeSpan.Zero);

        public VerificationState VerificationState
        {
            get => _verificationState;
            set => Set(ref _verificationState, value);
        }

        private void CopyFromMember()
        {
            var member = _activeMember;
            Displayname = member?.Displayname;
            HideAddress = member?.HideAddress ?? false;
            Address = member?.HiddenAddress;
            Image = member?.Image;
            Glyph = member?.Glyph;
            VerificationState = member?.VerificationState ?? VerificationState.Unverified;
            OnPropertyChanged(nameof(Duration));
        }

        private void OnMember_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Events from a member that is no longer active are ignored, since one may still
            // arrive after the switch.
            if (!ReferenceEquals(sender, _activeMember) || e == null)
                return;

            switch (e.PropertyName)
            {
                // Duration is read through the member, so only a change notice is needed; the
                // other properties are copied again on the UI thread.
                case nameof(CallMemberViewModel.Duration):
                    OnPropertyChanged(nameof(Duration));
                    break;
                case nameof(CallMemberViewModel.Displayname):
                case nameof(CallMemberViewModel.Address):
                case nameof(CallMemberViewModel.Image):
                case nameof(CallMemberViewModel.Glyph):
                case nameof(CallMemberViewModel.VerificationState):
                    LanbeNoObject.RunOnUiThread(CopyFromMember, nameof(OnMember_PropertyChanged));
                    break;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Setting null unsubscribes from the member.
            if (disposing)
                ActiveCallPartyMember = null;
            base.Dispose(disposing);
        }
    }
}
