/*
 * Base for each entry that can be called or receive a transfer in the call window. It wires a call
 * command and a transfer command to four abstract hooks and exposes them through two action
 * buttons. The transfer button stays disabled while this entry's address matches the party
 * currently active in the call. OnCreated subscribes to the active call part, so changes to its
 * address or active member re-run that check; Dispose removes the subscription. Derived classes
 * call DidCompleteTransferUsingExistingMember before falling back to their own blind transfer.
 */
using System;
using System.ComponentModel;
using Welnolin;
using Prism.Commands;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.CallWindow2
{
    public abstract class TransferViewModel : CallPartBaseViewModel
    {
        private bool _disposed = false;
        public ActionButtonViewModel MakeCallButtonViewModel { get; }
        public ActionButtonViewModel TransferButtonViewModel { get; }
        private int _orderPriority;
        private bool _inCall;
        private string _tooltip;
        private bool _tooltipEnabled;
        private bool _supportsTransfer = true;
        
        private bool _supportsMakeCall = true;

        protected abstract void OnMakeCall(object o);
        protected abstract bool CanMakeCall(object o);
        protected abstract void OnTransfer(object o);
        protected abstract bool CanTransfer(object o);

        protected TransferViewModel()
        {
            Log = Platform.Current.GetLogWriter("calls");
            // Each command routes both execution and its can-execute check to the abstract hooks,
            // so the derived classes decide enablement.
            MakeCallCommand = new DelegateCommand<object>(OnMakeCall, CanMakeCall);
            InterconnectCommand = new DelegateCommand<object>(OnTransfer, CanTransfer);
            MakeCallButtonViewModel = new ActionButtonViewModel("x",
                LanbeNo.Ui.Infrastructure.Properties.Resources.Call, "",
                MakeCallCommand, false, false, false);
            TransferButtonViewModel = new ActionButtonViewModel("O",
                LanbeNo.Ui.Infrastructure.Properties.Resources.Transfer, "", 
                InterconnectCommand, false, false, false);

            // When the window view model or its active member cannot be reached, the active
            // address is null and transfer is enabled. OnCreated repeats the check once the window
            // is known.
            EvaluateTransferEnabled();
        }

        protected override void OnCreated()
        {
            // Unlike the other lookups, this one has no null guard, so OnCreated needs the window
            // view model and its active call part to exist.
            GetWindowViewModelOrNull().ActiveCallPartViewModel.PropertyChanged += ActiveCallPartViewModel_PropertyChanged;
            EvaluateTransferEnabled();
        }

        private void ActiveCallPartViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == null || e == null)
                return;

            var activeCallPartViewModel = sender as ActiveCallPartViewModel;
            if (activeCallPartViewModel == null)
                return;
            
            var propertyName = e.PropertyName;
            if (propertyName == nameof(ActiveCallPartViewModel.Address)
                || propertyName == nameof(ActiveCallPartViewModel.ActiveCallPartyMember))
            {
                EvaluateTransferEnabled();
            }
        }

        protected void EvaluateTransferEnabled()
        {
            var activeMemberAddress = GetWindowViewModelOrNull()?.ActiveCallPartViewModel?.ActiveCallPartyMember?.Address;
            var thisAddress = Address;
            var thisHiddenAddress = HiddenAddress;

            var enable = true;
            // A null or empty active address leaves transfer on. Transfer is turned off only when
            // the active party's address equals this entry's Address or HiddenAddress, using an
            // ordinal, case-sensitive comparison. For example, with an active party at 200, an
            // entry at 200 is off and an entry at 201 stays on.
            if (string.IsNullOrEmpty(activeMemberAddress))
                enable = true;
            else if (string.Equals(activeMemberAddress, thisAddress))
                enable = false;
            else if (string.Equals(activeMemberAddress, thisHiddenAddress))
                enable = false;

            TransferButtonViewModel.IsEnabled = enable;
            // Some CanTransfer overrides read IsEnabled, so the command must be re-queried after
            // it changes.
            InterconnectCommand.RaiseCanExecuteChanged();
        }


        protected bool DidCompleteTransferUsingExistingMember()
        {
            // An empty Address falls back to HiddenAddress, so entries with a hidden address can
            // still be matched to a window member.
            var transferAddress = Address;
            if (string.IsNullOrEmpty(transferAddress))
                transferAddress = HiddenAddress;
            
            var windowViewModel = GetWindowViewModelOrNull();
            var otherMember = windowViewModel?.FindMember(transferAddress);
            // Returns true only when both the target member and an active party exist, and the
            // active party is then transferred to that member. False tells the caller to do its
            // own transfer.
            if (otherMember != null)
            {
                var transfereeMember = windowViewModel.ActiveCallPartViewModel.ActiveCallPartyMember;

                if (transfereeMember != null)
                {
                    transfereeMember.TransferTo(otherMember);
                    return true;
                }
            }
            return false;
        }
        
        public int OrderPriority
        {
            get { return _orderPriority; }
            protected set
            {
                if (_orderPriority != value)
                {
                    _orderPriority = value;
                    OnPropertyChanged();
                }
            }
        }
        public bool InCall
        {
            get
            {
                return _inCall;
            }
            set
            {
                if (_inCall != value)
                {
                    _inCall = value;
                    OnPropertyChanged();
                }
            }
        }

        public string Tooltip
        {
            get { return _tooltip; }
            protected set
            {
                if (_tooltip != value)
                {
                    _tooltip = value;
                    // TooltipEnabled follows the tooltip text and becomes false for null, empty or
                    // whitespace-only text.
                    TooltipEnabled = !string.IsNullOrWhiteSpace(value);
                    OnPropertyChanged();
                }
            }
        }

        public bool TooltipEnabled
        {
            get { return _tooltipEnabled; }
            set
            {
                if (_tooltipEnabled != value)
                {
                    _tooltipEnabled = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool SupportsTransfer
        {
            get { return _supportsTransfer; }
            set
            {
                if (value != _supportsTransfer)
                {
                    _supportsTransfer = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool SupportsMakeCall
        {
            get { return _supportsMakeCall; }
            set
            {
                if (value != _supportsMakeCall)
                {
                    _supportsMakeCall = value;
                    OnPropertyChanged();
                }
            }
        }
        
        public DelegateCommand<object> MakeCallCommand { get; }
        public DelegateCommand<object> InterconnectCommand { get; }

        protected override void Dispose(bool disposing)
        {
            if (_disposed)
                return;
            
            if (disposing)
            {
                // The handler is removed from the active call part that the window holds at
                // dispose time.
                var windowViewModel = GetWindowViewModelOrNull();
                var activeCallPartViewModel = windowViewModel?.ActiveCallPartViewModel;
                if (activeCallPartViewModel != null)
                    activeCallPartViewModel.PropertyChanged -= ActiveCallPartViewModel_PropertyChanged; 
            }

            _disposed = disposing;

            base.Dispose(disposing);
        }
    }
}
