using Prism.Commands;

namespace ModuleMainWindow.CallWindow2
{
    /// <summary>
    /// The dialpad of the call window: each key sends its DTMF digit to the active party and is
    /// added to the shown digits.
    /// </summary>
    public sealed class CallDialpadViewModel : CallWindowContentBaseViewModel
    {
        /// <summary>
        /// Accepted keys are the digits, star, hash and A to D, one character each.
        /// </summary>
        private const string Keys = "0123456789*#ABCD";
        private string _digits = "";

        public CallDialpadViewModel()
        {
            IsVisible = false;
            KeyCommand = new DelegateCommand<object>(OnKey, CanKey);
            ClearCommand = new DelegateCommand(() => Digits = "");
        }

        public DelegateCommand<object> KeyCommand { get; }

        public DelegateCommand ClearCommand { get; }

        public string Digits
        {
            get => _digits;
            private set => Set(ref _digits, value ?? "");
        }

        private CallMemberViewModel ActiveMember => GetWindowViewModelOrNull()?.ActiveCallPartViewModel?.ActiveCallPartyMember;

        private bool CanKey(object key)
        {
            var digit = key?.ToString();
            return digit != null && digit.Length == 1 && Keys.Contains(digit);
        }

        private void OnKey(object key)
        {
            // Checked again, since Execute can be called without CanExecute.
            if (!CanKey(key))
                return;

            var member = ActiveMember;
            // With no active party the key is dropped and not added to Digits.
            if (member == null)
                return;

            var digit = key.ToString();
            member.SendDtmf(digit, true);
            Digits += digit;
        }

        protected override void OnActivated()
        {
            // Each activation starts with an empty display.
            Digits = "";
        }
    }
}
