/*
 * Presents a user as a call and transfer target, addressed by the user's extension destination.
 * Availability, call state and picture follow the user's change notifications until Dispose
 * unsubscribes. Calls and blind transfers without a parameter go to the user's extension, while
 * context menu items pass their own target.
 */
using System;
using System.ComponentModel;
using Welnolin;
using LanbeNo.Ui.Infrastructure;
using Prism.Commands;

namespace ModuleMainWindow.CallWindow2
{
    public sealed class UserTransferViewModel : UserTransferBaseViewModel
    {
        private readonly IUser _user;

        private bool _disposed = false;
         
        public UserTransferViewModel(IUser user)
        {
            _user = user ?? throw new ArgumentNullException(nameof(user));
            OrderPriority = 3;

            var eid = user.ObjectId;
            var title = user.Title;
            // DestinationOrEmpty gives the address. When it is blank, SupportsMakeCall and
            // SupportsTransfer are turned off below.
            var dest = user.ExtensionObj.DestinationOrEmpty;
            Glyph = "a";
            // The picture is read here and later kept current when the user raises a Picture
            // change.
            var image = user.Picture;
            // The subscription made next requires the user to implement INotifyPropertyChanged;
            // otherwise the cast throws.
            Image = image;

            // Register for changed events.
            ((INotifyPropertyChanged) user).PropertyChanged += OnUser_PropertyChanged;
            
            Availability = user.Availability;
            InCall = user.HaveCall;
            
            // Hook up ViewModel to user values.
            Displayname = title;
            Address = dest;
            
            var isEnabled = !string.IsNullOrWhiteSpace(dest);
            SupportsMakeCall = isEnabled;
            SupportsTransfer = isEnabled;
           
            MakeCallCommand.RaiseCanExecuteChanged();
            InterconnectCommand.RaiseCanExecuteChanged();
            
            CreateContextMenu(user);
        }

        private void OnUser_PropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            var user = _user;
            if (user == null)
                return;
            
            // Only Availability, HaveCall and Picture changes are copied; other property names are
            // ignored.
            switch (propertyChangedEventArgs.PropertyName)
            {
                case nameof(IUser.Availability):
                    Availability = _user.Availability;
                    break;

                case nameof(IUser.HaveCall):
                    InCall = user.HaveCall;
                    break;

                case nameof(IUser.Picture):
                {                    
                    Image = user.Picture;
                    break;
                }
            }
        }

        protected override void OnMakeCall(object o)
        {
            if (o != null)
            {
                if(CanMakeCall(o))
                    (o as ICallable)?.Call();
                return;
            }
            
            _user?.ExtensionObj.Call();
        }

        /// <summary>
        /// Always true, whatever the parameter, so the command itself never blocks a call.
        /// </summary>
        protected override bool CanMakeCall(object o)
        {
            return true;
        }

        protected override void OnTransfer(object o)
        {
            // A user already in the call window is transferred to directly. Otherwise a parameter
            // must be blind-transferable, and without a parameter the user's extension is
            // blind-transferred.
            if (!DidCompleteTransferUsingExistingMember())
            {
                if (o != null)
                {
                    if(CanTransfer(o))
                        (o as IBlindTransferable)?.BlindTransfer();
                    return;
                }
            
                _user?.ExtensionObj.BlindTransfer();
            }
        }

        protected override bool CanTransfer(object o)
        {
            // Only the transfer button state matters here, and the base turns it off when this
            // user is the active party.
            return TransferButtonViewModel.IsEnabled;
        }

        protected override void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            // Removing the handler stops the user from updating this view model after it is
            // disposed.
            if (disposing)
            {
                ((INotifyPropertyChanged) _user).PropertyChanged -= OnUser_PropertyChanged;
            }
            
            _disposed = disposing;
            
            base.Dispose(disposing);
        }
    }
}
