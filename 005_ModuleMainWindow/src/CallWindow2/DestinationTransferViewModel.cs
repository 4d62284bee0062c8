/*
 * Offers a bare phone number, with no contact or user behind it, as a call and transfer target
 * whose destination is fixed at construction. The displayed name comes from the number's string
 * form, and the address is hidden. When a destination exists, the context menu gets a call item
 * and a transfer item. These items reuse this view model's own two commands instead of building
 * new ones.
 */
using System;
using Welnolin;
using LanbeNo.Ui.Infrastructure;
using Prism.Commands;

namespace ModuleMainWindow.CallWindow2
{
    public sealed class DestinationTransferViewModel : UserTransferBaseViewModel
    {
        private readonly IPhonenumber _phonenumber;
        private bool _disposed = false;
        
        public DestinationTransferViewModel(IPhonenumber phonenumber)
        {
            _phonenumber = phonenumber ?? throw new ArgumentNullException(nameof(phonenumber));
            OrderPriority = 6;
            
            Glyph = "x";
            InCall = false;
            // A bare number has no presence, so availability is fixed to grey and the entry is
            // shown as not in a call.
            Availability = AggregatedAvailability.Grey;
            
            Displayname = phonenumber.ToString();
            HideAddress = true;
            Address = phonenumber.Destination;
            
            MakeCallCommand.RaiseCanExecuteChanged();
            InterconnectCommand.RaiseCanExecuteChanged();
            
            CreateContextMenu(_phonenumber);
        }
        
        private void CreateContextMenu(IPhonenumber phonenumber)
        {
            // Without a destination, no menu items are added at all.
            if (!phonenumber.HaveDestination)
                return;

            var address = phonenumber.Destination;
            var iconCall = ContextMenuIconWrapper.Instance[ContextMenuIconWrapper.IconIndex.Answer];
            var captionCall = $"{LanbeNo.Ui.Infrastructure.Properties.Resources.Call} {address}";
            var menuItemCall = new ContextMenuItemViewModel<object>(iconCall, captionCall, MakeCallCommand, this);
            ContextMenuItems.Add(menuItemCall);

            var iconTransfer = ContextMenuIconWrapper.Instance[ContextMenuIconWrapper.IconIndex.Forward];
            var captionTransfer = $"{LanbeNo.Ui.Infrastructure.Properties.Resources.TransferTo} {address}";
            var menuItemTransfer = new ContextMenuItemViewModel<object>(iconTransfer, captionTransfer, InterconnectCommand, this);
            ContextMenuItems.Add(menuItemTransfer);
        }

        protected override void OnMakeCall(object o)
        {
            if (!CanMakeCall(o))
                return;
            
            // With no parameter, the stored destination is dialled through the current user's call
            // service. Nothing happens when there is no current user.
            if (o == null)
            {
                var media = ModuleMainWindowModule.Client.CurrentUser;
                media?.CallService.MakeCall(_phonenumber.Destination, "");
                return;
            }

            var call = o as ICallable;
            call?.Call();
        }

        protected override bool CanMakeCall(object o)
        {
            if (o == null)
                return _phonenumber?.HaveDestination ?? false;

            return (o as ICallable)?.AllowCall ?? false;
        }

        protected override void OnTransfer(object o)
        {
            // Enablement ignores the parameter and depends only on the transfer button and the
            // stored destination. This check runs before the existing-member lookup.
            if (!CanTransfer(o))
                return;
            
            if (DidCompleteTransferUsingExistingMember())
                return;
            
            var user = ModuleMainWindowModule.Client.CurrentUser;
            if (user == null)
                return;
            
            var activeMember = user.CallService.GetActiveParty();
            // The active party is blind-transferred to the stored destination; with no active
            // party, nothing happens.
            activeMember?.BlindTransferTo(_phonenumber.Destination);
        }

        protected override bool CanTransfer(object o)
        {
            if (!TransferButtonViewModel.IsEnabled)
                return false;
            
            return _phonenumber?.HaveDestination ?? false;
        }

        protected override void Dispose(bool disposing)
        {
            if (_disposed)
                return;
            
            _disposed = disposing;
            
            base.Dispose(disposing);
        }
    }
}
