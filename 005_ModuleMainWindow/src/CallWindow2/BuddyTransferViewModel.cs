/*
 * Presents a buddy's attached user as a transfer target in the call window. It mirrors the user's
 * picture, availability and call state, and offers a call and a blind transfer to the user's
 * extension. The constructor copies the user's values once and subscribes to its change
 * notifications. The handler then applies those changes to the matching properties until Dispose
 * removes the subscription. Commands without a parameter act on the user's extension, while
 * context menu items built from the user's dynamic fields pass their own target.
 */
using System;
using System.ComponentModel;
using Welnolin;
using LanbeNo.Ui.Infrastructure;
using Prism.Commands;

namespace ModuleMainWindow.CallWindow2
{
    public sealed class BuddyTransferViewModel : UserTransferBaseViewModel
    {
        private readonly IBuddy _buddy;

        public BuddyTransferViewModel(IBuddy buddy)
        {
            _buddy = buddy ?? throw new ArgumentNullException(nameof(buddy));
            
            // A buddy without a user cannot be shown, so construction fails instead of leaving a
            // half-built entry. The user must also implement INotifyPropertyChanged, or the
            // subscription cast below throws.
            var user = buddy.User ?? throw new InvalidOperationException("Buddy does not have any attached user object");
            
            OrderPriority = 4;

            var eid = user.ObjectId;
            var title = user.Title;
            var extension = user.Extension;
            var image = user.Picture;
            
            // Register for changed events.
            ((INotifyPropertyChanged) user).PropertyChanged += OnBuddyUser_PropertyChanged;

            Displayname = title ?? "";
            Address = extension ?? "";
            Glyph = "a";
            Image = image;
            Availability = user.Availability;
            InCall = user.HaveCall;
            
            // The base constructor created these commands before these values existed, so the
            // buttons are told to re-query their state now.
            MakeCallCommand.RaiseCanExecuteChanged();
            InterconnectCommand.RaiseCanExecuteChanged();
            
            CreateContextMenu(user);
        }
        
        private void OnBuddyUser_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The handler reads from the buddy's current user rather than from the sender. It
            // copies only Picture, Availability and HaveCall changes and ignores other property
            // names.
            if (sender == null || e == null)
                return;

            var user = _buddy?.User;
            if (user == null)
                return;

            var propertyName = e.PropertyName;
            if (propertyName != nameof(IUser.HaveCall))
            {
                if (propertyName != nameof(IUser.Availability))
                {
                    if (propertyName == nameof(IUser.Picture))
                    {
                        Image = user.Picture;
                        return;
                    }

                    return;
                }

                Availability = user.Availability;
                return;
            }

            InCall = user.HaveCall;
        }

        /// <summary>
        /// A parameter comes from a context menu item and must be a blind-transferable target that
        /// allows blind transfer; with no parameter, the user's extension decides. Either way the
        /// transfer button must be enabled, and the base disables it when this target is already
        /// the active party.
        /// </summary>
        protected override bool CanTransfer(object o)
        {
            if (!TransferButtonViewModel.IsEnabled)
                return false;

            if (o != null)
            {
                var tx = o as IBlindTransferable;
                return tx != null && tx.AllowBlindTransfer;
            }

            var media = _buddy.User;
            return media != null && media.ExtensionObj.AllowBlindTransfer;
        }

        protected override void OnTransfer(object o)
        {
            if (!TransferButtonViewModel.IsEnabled)
                return;

            // If the target is already a member of this call window, the active party is
            // transferred to it directly and no blind transfer happens.
            if (DidCompleteTransferUsingExistingMember())
                return;
            
            if (o != null)
            {
                if (CanTransfer(o))
                    (o as IBlindTransferable)?.BlindTransfer();
                
                return;
            }

            var media = _buddy.User;
            media?.ExtensionObj.BlindTransfer();
        }

        protected override void OnMakeCall(object o)
        {
            if (o != null)
            {
                if (CanMakeCall(o))
                    (o as ICallable)?.Call();

                return;
            }

            var media = _buddy.User;
            media?.ExtensionObj.Call();
        }

        protected override bool CanMakeCall(object o)
        {
            if (o == null)
            {
                // With no parameter, the button's call state follows the extension's
                // call permission.
                return _buddy?.User?.ExtensionObj.AllowCall ?? false;
            }

            var media = o as ICallable;
            return media?.AllowCall ?? false;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                var user = _buddy?.User;

                if (user != null)
                {
                    ((INotifyPropertyChanged) user).PropertyChanged -= OnBuddyUser_PropertyChanged;
                }
            }
        }
    }
}
