/*
 * View model for one recorded call in the main window list. The constructor tags its log channel
 * with a process-wide running number, sets the glyph and background from the recording's status,
 * and builds the context menu. The command handlers then forward to the RecordingObject, to the
 * client's contact, call and web search services, or to the base class's async playback and
 * archive helpers. Creating a contact runs on a thread-pool task, and errors there are logged, not
 * thrown.
 */
#region

using Welnolin;
using Welnolin.LanbeNo.DataObjects.Classes;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Properties;
using LanbeNo.Ui.Services;

#endregion

namespace ModuleMainWindow.Voicemail
{
    public sealed class CallRecordingViewModel : RecordingBaseViewModel, IContentSearch
    {
        private bool _disposed;
        /// <summary>
        /// Shared by all instances. Interlocked.Increment gives each instance a distinct number for
        /// its log channel even when instances are created on several threads, for example
        /// CallRecording#1, then CallRecording#2.
        /// </summary>
        private static int _viewModelCounter;

        public CallRecordingViewModel(RecordedCall callRecording)
            : base(callRecording, Platform.Current.GetLogWriter("UI")[$"CallRecording#{Interlocked.Increment(ref _viewModelCounter)}"])
        {
            // Empty title lines are hidden instead of leaving blank rows.
            TitleView.HideWhenEmpty = true;
            SubtitleView.HideWhenEmpty = true;
            Sub2titleView.HideWhenEmpty = true;
            Sub3titleView.HideWhenEmpty = true;

            UpdateMessageStatus(callRecording.Status);

            CreateContextMenu();
        }

        /// <summary>
        /// Old and SavedAsNew look the same, Archived gets its own glyph, and New and any unlisted
        /// status get the lighter highlight background. A new brush is created on every call.
        /// IsArchived is set last, after Status, Glyph and background.
        /// </summary>
        protected override void UpdateMessageStatus(MessageStatus newStatus)
        {
            Status = newStatus;

            switch (newStatus)
            {
                case MessageStatus.Old:
                case MessageStatus.SavedAsNew:
                {
                    Glyph = "2";
                    ImageBackground = new SolidColorBrush(Color.FromRgb(83, 83, 85));
                    break;
                }
                case MessageStatus.Archived:
                {
                    Glyph = "c";
                    ImageBackground = new SolidColorBrush(Color.FromRgb(83, 83, 85));
                    break;
                }
                case MessageStatus.New:
                default:
                {
                    Glyph = "2";
                    ImageBackground = new SolidColorBrush(Color.FromRgb(125, 167, 188));
                    break;
                }
            }

            IsArchived = (newStatus == MessageStatus.Archived);
        }

        /// <summary>
        /// Rebuilds the menu from scratch and does nothing if no recording is attached. Null
        /// entries are separators, added only next to an item that exists. The full order is Call,
        /// separator, Details, separator, Delete; Call is dropped when the recording has no
        /// from-address, and Delete when it cannot be deleted.
        /// </summary>
        protected override void CreateContextMenu()
        {
            var recording = RecordingObject;

            if (recording == null)
                return;

            ContextMenuItems.Clear();

            var icon = ContextMenuIconWrapper.Instance[ContextMenuIconWrapper.IconIndex.Answer];
            // With a name the text reads like Call Name (+461234); without one, just Call +461234.
            var menuText = !String.IsNullOrEmpty(FromName) ? $"{Resources.MenuItemCall} {FromName} ({FromAddress})" : $"{Resources.MenuItemCall} {FromAddress}";

            ContextMenuItemViewModel<object> callItem = null;
            if (recording.HaveFromAddress)
                callItem = new ContextMenuItemViewModel<object>(icon, menuText, CallCommand, this);

            ContextMenuBuilder.CreateSearchContextMenuItem(this, $"{Resources.Search} {FromAddress}");

            ContextMenuItemViewModel<object> deleteItem = null;
            if (recording.CanDelete)
            {
                icon = ContextMenuIconWrapper.Instance[ContextMenuIconWrapper.IconIndex.Remove];
                menuText = Resources.Delete;
                deleteItem = new ContextMenuItemViewModel<object>(icon, menuText, DeleteCommand, this);
            }

            icon = ContextMenuIconWrapper.Instance[ContextMenuIconWrapper.IconIndex.Info];
            menuText = Resources.ShowUserInfoContextMenu;
            var detailsItem = new ContextMenuItemViewModel<object>(icon, menuText, ShowDetailsCommand, this);

            if (callItem != null)
            {
                ContextMenuItems.Add(callItem);
                ContextMenuItems.Add(null);
            }
            ContextMenuItems.Add(detailsItem);
            if (deleteItem != null)
            {
                ContextMenuItems.Add(null);
                ContextMenuItems.Add(deleteItem);
            }
        }

        /// <summary>
        /// Opens the details window through the shell view model bound to the main window. If the
        /// DataContext is not an IShellViewModel, the cast throws and the error is logged.
        /// </summary>
        protected override void OnShowDetails(object obj)
        {
            try
            {
                if (System.Windows.Application.Current.MainWindow is Window window)
                {
                    var shellViewModel = (IShellViewModel)window.DataContext;
                    shellViewModel.ShowMessageDetailsWindow(this);
                }
            }
            catch (Exception error)
            {
                _log.Error("Error when trying to display userdetails window for userid: " + RecordingObject.ObjectId, error);
            }
        }

        protected override bool CanSearch(object obj)
        {
            // False when the web search service is missing.
            return ModuleMainWindowModule.Client.ExternalWebSearchService?.WebserviceProvider.IsEnabled ?? false;
        }

        protected override void OnSearch(object obj)
        {
            ModuleMainWindowModule.Client.ExternalWebSearchService.SearchAsync(FromAddress).Forget();
        }

        protected override bool CanForwardMessage(object obj)
        {
            return true;
        }

        protected override void OnForwardMessage(object obj)
        {
        }

        public override ContentItemType ContentType => ContentItemType.MainWindow;

        protected override bool CanMarkAsNew(object arg)
        {
            return RecordingObject.CanMarkAsNew;
        }

        protected override void OnMarkAsNew(object arg)
        {
            if (RecordingObject.CanMarkAsNew)
                RecordingObject.MarkAsNew();
        }

        protected override bool CanCopyToClipboard(object obj)
        {
            return true;
        }

        /// <summary>
        /// Only a non-empty string is copied and null returns early. A non-string argument throws
        /// an invalid cast, which is caught and logged together with any clipboard failure.
        /// </summary>
        protected override void OnCopyToClipboard(object obj)
        {
            if (obj == null)
                return;

            try
            {
                var message = (string)obj;
                if (string.IsNullOrEmpty(message))
                    return;

                Clipboard.SetText(message);
            }
            catch (Exception error)
            {
                _log.Error("Error when copying to clipboard", error);
            }
        }

        protected override bool CanCreateContact(object arg)
        {
            return ModuleMainWindowModule.Client.ContactService.IsInitialized;
        }

        protected override void OnCreateContact(object obj)
        {
            if (_log.IsVerboseEnabled)
                _log.Verbose("OnAddPartyMemberAsContact()");

            // The work runs on the thread pool and is not awaited, so every failure is caught and
            // logged inside the task.
            Task.Run(() =>
            {
                try
                {
                    var recording = RecordingObject;
                    if (recording == null)
                        return;

                    var contactService = ModuleMainWindowModule.Client.ContactService;
                    // The name and number are filled only when present, so a recording with
                    // neither still adds an empty contact.
                    var contact = contactService.CreateContact();

                    var incomingDisplayName = recording.FromName;
                    if (!string.IsNullOrWhiteSpace(incomingDisplayName))
                    {
                        contact.Displayname = incomingDisplayName;
                    }

                    var incomingPhoneNumber = recording.FromAddress;
                    if (!string.IsNullOrWhiteSpace(incomingPhoneNumber))
                    {
                        try
                        {
                            // The number is stored in its parsed form as a Mobile entry. If
                            // parsing fails with a format or argument error, the contact is still
                            // added, just without a number.
                            var phoneNumber = Welnolin.PhoneNumber.Parse(incomingPhoneNumber);
                            contact.Phonenumbers.Add(new ContactPhoneNumber(ContactPhoneNumberType.Mobile, $"{phoneNumber}"));
                        }
                        catch (FormatException e)
                        {
                            _log.Warn("Failed to parse phoneNumber " + incomingPhoneNumber, e);
                        }
                        catch (ArgumentException e)
                        {
                            _log.Warn("Error when parsing phoneNumber " + incomingPhoneNumber, e);
                        }
                    }

                    contactService.AddContact(contact.AsContact());
                }
                catch (Exception e)
                {
                    _log.Error("Error when registering contact", e);
                }
            }).Forget();
        }

        protected override bool CanArchive(object obj)
        {
            // Enabled when archiving, marking as new or marking as old is possible, since the
            // handler toggles the archive state.
            return CanArchiveMessage || CanMarkAsNew(null) || CanMarkAsOld;
        }

        protected override void OnArchive(object obj)
        {
            ToggleArchiveStatusAsync().Forget();
        }

        protected override bool CanSaveToDisk(object obj)
        {
            return true;
        }

        protected override bool CanFastForward(object obj)
        {
            return CanForward;
        }

        protected override void OnFastForward(object obj)
        {
            // Each click switches fast-forward on or off.
            IsForwarding = !IsForwarding;
        }

        protected override bool CanCall(object obj)
        {
            return !string.IsNullOrWhiteSpace(FromAddress);
        }

        protected override void OnCall(object obj)
        {
            if (!string.IsNullOrWhiteSpace(FromAddress))
            {
                // Nothing happens when there is no current user.
                ModuleMainWindowModule.Client.CurrentUser?.CallService.MakeCall(FromAddress, FromName);
            }
        }

        protected override bool CanListen(object obj)
        {
            return true;
        }

        protected override void OnListen(object obj)
        {
            TogglePlayPauseAsync().Forget();
        }

        protected override bool CanExecuteDelete(object obj)
        {
            return CanDelete;
        }

        protected override void DeleteButtonExecuted(object obj)
        {
            RecordingObject.DeleteAsync().Forget();
        }

        protected override void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            this._disposed = disposing;

            base.Dispose(disposing);
        }
    }
}
