/*
 * Adds an availability property to the transfer base shared by user-backed entries. It also adds a
 * context menu built from a user's dynamic fields.
 */
using Prism.Commands;
using LanbeNo.Ui.Infrastructure;
using Welnolin;

namespace ModuleMainWindow.CallWindow2
{
    public abstract class UserTransferBaseViewModel : TransferViewModel
    {
        private bool _disposed = false;
        private AggregatedAvailability _availability;
        public AggregatedAvailability Availability
        {
            get
            {
                return _availability;
            }
            protected set
            {
                // Change notification fires only when the value actually differs.
                if (_availability != value)
                {
                    _availability = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Builds a Call submenu and a Transfer submenu from the user's phone number dynamic
        /// fields, routing each item to the derived class's call and transfer hooks. A null user or
        /// a null field collection leaves the menu unchanged.
        /// </summary>
        protected void CreateContextMenu(IUser user)
        {
            if(user == null)
                return;

            var allDFLs = user.Dynamicfields;
            if (allDFLs == null)
                return;

            ContextMenuBuilder.CreateDynamicfieldMenuItem(ContextMenuItems, allDFLs, 
                DynamicfieldDataType.Phonenumber, 
                ContextMenuIconWrapper.IconIndex.Answer,
                LanbeNo.Ui.Infrastructure.Properties.Resources.ContextMenuItemCallTitle,
                OnMakeCall, CanMakeCall);
            
            ContextMenuBuilder.CreateDynamicfieldMenuItem(ContextMenuItems, allDFLs,
                DynamicfieldDataType.Phonenumber,
                ContextMenuIconWrapper.IconIndex.Forward,
                LanbeNo.Ui.Infrastructure.Properties.Resources.ContextMenuItemTransferTitle,
                OnTransfer, CanTransfer);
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
