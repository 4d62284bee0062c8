/*
 * Offers an address book contact as a transfer target. Its first phone number that actually holds
 * a number becomes the default destination for the call and transfer buttons. Each usable phone
 * number also gets its own entry under a Call submenu and a Transfer submenu, and each of those
 * entries has its own command. Calls go through the current user's call service, and transfers
 * blind-transfer the active party unless the destination is already a member of the call window.
 * Failures in either action are logged and shown as an error notification instead of being thrown.
 */
using System;
using System.Linq;
using Welnolin;
using LanbeNo.Ui.Infrastructure;
using Prism.Commands;
using LanbeNo.Ui.Infrastructure.Properties;

namespace ModuleMainWindow.CallWindow2
{
    public sealed class ContactTransferViewModel : UserTransferBaseViewModel
    {
        private readonly ILanbeNoContact _contact;
        private readonly IContactPhoneNumber _phonenumber;
    
        private bool _disposed = false;

        public ContactTransferViewModel(ILanbeNoContact contact)
        {
            _contact = contact ?? throw new ArgumentNullException(nameof(contact));

            OrderPriority = 2;

            var eid = contact.ObjectId;
            var title = contact.Title;

            // Null entries and numbers without HavePhoneNumber are skipped. If none qualifies, the
            // default destination stays null and the shown address is empty.
            var phonenumber = contact.Phonenumbers?.FirstOrDefault(x => x != null && x.HavePhoneNumber);
            _phonenumber = phonenumber;
            var address = phonenumber == null ? "" : phonenumber.PhoneNumber;
            
            Glyph = "Y";
            var image = contact.Picture;
            
            Displayname = title ?? "";
            Address = address ?? "";
            Image = image;
            // A contact carries no call state, so it is shown as not in a call.
            InCall = false;
            CreateContextMenu(contact);
            
            MakeCallCommand.RaiseCanExecuteChanged();
            InterconnectCommand.RaiseCanExecuteChanged();
        }

        
        
        private void CreateContextMenu(ILanbeNoContact contact)
        {
            if (contact == null)
                return;

            // Any() also counts null or empty entries. The item builder skips those, so a submenu
            // only appears when at least one usable number exists.
            if (contact.Phonenumbers?.Any() ?? false)
            {
                CreateWPContactContextMenuItem(ContextMenuItemType.Phonenumber, 
                    ContextMenuIconWrapper.IconIndex.Answer,
                    LanbeNo.Ui.Infrastructure.Properties.Resources.ContextMenuItemCallTitle,
                    OnMakeCall, CanMakeCall);
                
                CreateWPContactContextMenuItem(ContextMenuItemType.Phonenumber, 
                    ContextMenuIconWrapper.IconIndex.Forward,
                    LanbeNo.Ui.Infrastructure.Properties.Resources.ContextMenuItemTransferTitle,
                    OnTransfer, CanTransfer);
            }
        }

        private void CreateWPContactContextMenuItem(ContextMenuItemType menuItemType, 
            ContextMenuIconWrapper.IconIndex iconIndex,
            string menuTitle,
            Action<object> actionMethod,
            Func<object, bool> canMethodFunc)
        {
            // The parent item is created on the first usable number, which keeps an empty submenu
            // out of the menu.
            ContextMenuItemViewModel<object> parentMenuItem = null;
            foreach (var phonenumber in _contact.Phonenumbers)
            {
                if(phonenumber == null || phonenumber.IsEmptyPhoneNumber)
                    continue;
                
                if (parentMenuItem == null)
                {
                    parentMenuItem = new ContextMenuItemViewModel<object>(
                        ContextMenuIconWrapper.Instance[iconIndex],
                        menuTitle,
                        null,
                        null);
                    ContextMenuItems.Add(parentMenuItem);
                }
                
                // For phone number items the caption combines number and type: a number of 100
                // shows as '100 (' followed by its type and ')'. Other item types show the bare
                // number, or an empty caption when it is null.
                var menuItemTitle = menuItemType == ContextMenuItemType.Phonenumber ? 
                    $"{phonenumber.PhoneNumber} ({phonenumber.PhoneNumberType})"
                    : phonenumber.PhoneNumber ?? "";

                // Each child gets its own command, with the phone number attached to its item. The
                // command raises CanExecuteChanged once so that its enabled state is evaluated
                // straight away.
                var command = new DelegateCommand<object>(actionMethod, canMethodFunc);
                var childMenuItem = new ContextMenuItemViewModel<object>(
                    null,
                    menuItemTitle,
                    command,
                    phonenumber);
                parentMenuItem.SubmenuItems.Add(childMenuItem);
                command.RaiseCanExecuteChanged();
            }
        }

        protected override bool CanMakeCall(object o)
        {
            if (o == null)
                return true;
            
            // Only a ContactPhoneNumber instance that holds a number passes; a non-null parameter
            // of any other type gives false.
            var phoneNumber = o as ContactPhoneNumber;
            return phoneNumber?.HavePhoneNumber ?? false;
        }

        protected override void OnMakeCall(object o)
        {
            IContactPhoneNumber phonenumber = null;
            
            try
            {
                // Without a parameter, the default number chosen in the constructor is used.
                if (o == null)
                {
                    phonenumber = _phonenumber;
                }
                else
                {
                    phonenumber = o as IContactPhoneNumber;
                }

                if (CanMakeCall(phonenumber))
                {
                    ModuleMainWindowModule.Client.CurrentUser?.CallService.MakeCall(phonenumber.PhoneNumber, "");
                }
            }
            catch (Exception ex)
            {
                // The phone number object itself is formatted into the log line and the
                // notification text.
                Log?.Error($"Failed to make call to: '{phonenumber}'", ex);
                var warningMessage = string.Format(Resources.WarnFailedToMakeCallTo, phonenumber);
                ModuleMainWindowModule.Client.NotificationService.Error(warningMessage);
            }
        }

        protected override bool CanTransfer(object o)
        {
            if (!TransferButtonViewModel.IsEnabled)
                return false;

            if (o == null)
                return true;

            var phoneNumber = o as ContactPhoneNumber;
            return phoneNumber?.HavePhoneNumber ?? false;
        }
        
        protected override void OnTransfer(object o)
        {
            IContactPhoneNumber phonenumber = null;
            
            try
            {
                // A destination already in the call window takes priority over a blind transfer.
                if (DidCompleteTransferUsingExistingMember())
                    return;

                if (o == null)
                {
                    phonenumber = _phonenumber;
                }
                else
                {
                    phonenumber = o as IContactPhoneNumber;
                }
                
                if(!CanTransfer(phonenumber))
                    return;
                
                var user = ModuleMainWindowModule.Client.CurrentUser;
                if (user == null)
                    return;

                // Only the active party is transferred; with no active party nothing happens and
                // no error is reported.
                var activeMember = user.CallService.GetActiveParty();
                activeMember?.BlindTransferTo(phonenumber.PhoneNumber);
            }
            catch (Exception ex)
            {
                Log?.Error($"Failed to transfer active call to: '{phonenumber}'", ex);
                var warningMessage = string.Format(Resources.WarnFailedToTransferCallTo, phonenumber);
                ModuleMainWindowModule.Client.NotificationService.Error(warningMessage);
            }
        }

        /// <summary>
        /// True when the constructor found a phone number that holds a number.
        /// </summary>
        public bool HasDestination => _phonenumber != null;

        protected override void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            _disposed = disposing;

            base.Dispose(disposing);
        }

        private enum ContextMenuItemType
        {
            Any,
            Phonenumber,
            Email
        }
    }
}
