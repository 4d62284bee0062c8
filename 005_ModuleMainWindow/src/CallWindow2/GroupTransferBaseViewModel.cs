using System;
using System.ComponentModel;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.CallWindow2
{
    /// <summary>
    /// A group as a transfer target: the call is handed to an existing call with the group, or
    /// transferred blindly to the group's extension.
    /// </summary>
    public class GroupTransferBaseViewModel : TransferViewModel
    {
        private readonly IGroup _group;
        private bool _disposed;

        public GroupTransferBaseViewModel(IGroup group)
        {
            _group = group ?? throw new ArgumentNullException(nameof(group));
            OrderPriority = 5;
            Glyph = "g";
            Displayname = group.DisplayName;
            // The extension object's destination is used when present, otherwise the plain
            // extension string.
            Address = group.ExtensionObj?.DestinationOrEmpty ?? group.Extension;

            // A blank HiddenAddress disables both calling and transferring.
            var isEnabled = !string.IsNullOrWhiteSpace(HiddenAddress);
            SupportsMakeCall = isEnabled;
            SupportsTransfer = isEnabled;
            Tooltip = group.Extension;

            ((INotifyPropertyChanged)group).PropertyChanged += OnGroup_PropertyChanged;
            // Commands are refreshed because the Supports flags were set after the commands were
            // built.
            MakeCallCommand.RaiseCanExecuteChanged();
            InterconnectCommand.RaiseCanExecuteChanged();
        }

        private void OnGroup_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e?.PropertyName == nameof(IGroup.DisplayName))
                Displayname = _group.DisplayName;
        }

        protected override bool CanMakeCall(object o) => SupportsMakeCall;

        protected override void OnMakeCall(object o)
        {
            if (!CanMakeCall(o))
                return;

            ModuleMainWindowModule.Client.CurrentUser?.CallService.MakeCall(HiddenAddress, _group.DisplayName);
        }

        protected override bool CanTransfer(object o) => SupportsTransfer && TransferButtonViewModel.IsEnabled;

        protected override void OnTransfer(object o)
        {
            // A call already connected to the group is handed over first; only without one is a
            // blind transfer made.
            if (!CanTransfer(o) || DidCompleteTransferUsingExistingMember())
                return;

            var extension = _group.ExtensionObj;
            // The extension's own blind transfer is used when it allows one; otherwise the active
            // party is transferred to the address.
            if (extension != null && extension.AllowBlindTransfer)
                extension.BlindTransfer();
            else
                ModuleMainWindowModule.Client.CurrentUser?.CallService.GetActiveParty()?.BlindTransferTo(HiddenAddress);
        }

        protected override void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            // Unsubscribing lets this view model be collected while the group lives on.
            if (disposing)
                ((INotifyPropertyChanged)_group).PropertyChanged -= OnGroup_PropertyChanged;

            _disposed = disposing;
            base.Dispose(disposing);
        }
    }
}
