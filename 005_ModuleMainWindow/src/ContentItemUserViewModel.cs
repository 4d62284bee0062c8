/*
 * Wraps an IUser as a list-row view model. The constructor copies identity, picture, line state,
 * diversion text, aggregated availability and Teams presence from the user, fills a tooltip
 * key/value list, builds a context menu, and subscribes to the user's PropertyChanged. Later
 * changes arrive in OnUser_PropertyChanged, which routes each property name to the matching
 * setter, mostly queued onto the UI thread through LanbeNoObject.RunOnUiThread; Teams tooltip rows
 * are replaced by title in UpdateUserInfo. Commands open the details window through the shell view
 * model, start calls through the current user's call service, or hand dynamic-field values to the
 * client for chat and email. Dispose detaches the subscription and clears the tooltip list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using Welnolin;
using Welnolin.LanbeNo.Presence;
using Prism.Commands;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Properties;

namespace ModuleMainWindow
{
    /// <summary>
    /// Besides being a row, it serves search and entity lookups through IContentSearch and IEntity,
    /// where Description reuses the tooltip text.
    /// </summary>
    public class ContentItemUserViewModel : ContentItemBaseViewModel, IContentSearch, IEntity
    {
        /// <summary>
        /// Tooltip rows for the user. AddUserInfo only adds entries whose title and value are both
        /// non-blank, and UpdateUserInfo later swaps entries by title.
        /// </summary>
        public IList<IUserInfoKeyPair> UserInfoList { get; } = new List<IUserInfoKeyPair>();

        private bool _disposed;
        private IUser _user;

        /// <summary>
        /// Starts true. HideShowDetailsButton turns it off for good, which hides the details button
        /// and disables ShowDetailsCommand.
        /// </summary>
        private bool _allowUserDetails = true;
        private PresenceStatus _teamsAvailability;
        private string _teamsActivity;
        private bool _inCall;
        private bool _hasTeamsStatus;

        /// <summary>
        /// Every public constructor chains here so the get-only ContentType is fixed before any
        /// other setup.
        /// </summary>
        private ContentItemUserViewModel(ContentItemType contentType)
        {
            ContentType = contentType;
        }

        /// <summary>
        /// The null check sits in the argument list and runs before user.ContentType is read, so a
        /// null user raises ArgumentNullException instead of NullReferenceException.
        /// </summary>
        public ContentItemUserViewModel(IUser user)
            : this(user ?? throw new ArgumentNullException(nameof(user)), user.ContentType)
        {
        }

        /// <summary>
        /// A buddy's row shows the buddy's user.
        /// </summary>
        public ContentItemUserViewModel(IBuddy buddy)
            : this(buddy?.User ?? throw new ArgumentNullException(nameof(buddy)), buddy.ContentType)
        {
        }

        /// <summary>
        /// Order matters here: both commands exist before CreateContextMenu, which binds its first
        /// item to ShowDetailsCommand. The user's current values are read once, and later changes
        /// come only through the PropertyChanged handler.
        /// </summary>
        public ContentItemUserViewModel(IUser user, ContentItemType contentType)
            : this(contentType)
        {
            _user = user ?? throw new ArgumentNullException(nameof(user));

            ObjectId = user.ObjectId;
            Title = user.Title;

            SetGlyph(
                @"a"
                );

            SetPicture(user.Picture);

            ShowDetailsCommand = new DelegateCommand<object>(OnShowUserDetails, CanShowUserDetails);

            CallCommand = new DelegateCommand<object>(OnInitiateCall, CanInitiateCall);

            // Until Dispose removes this handler, the user object holds a reference to this view
            // model through the event.
            user.PropertyChanged += OnUser_PropertyChanged;

            UpdateLineState(user);
            SetDiversionStatus(user);
            SetAvailability(user.Availability);
            SetTeamsStatus(user);

            // The Teams rows are added only if the user has a Teams status at construction time.
            // Later Teams changes go through UpdateUserInfo, which can also add them.
            SetUserInfoItems(user);
            CreateContextMenu();
        }

        /// <summary>
        /// Adds a user-info item bound to ShowDetailsCommand with this row as the parameter, then a
        /// null entry. After that, ContextMenuBuilder adds the phone, IM and email dynamic-field
        /// items, each wired to its own execute and can-execute pair.
        /// </summary>
        private void CreateContextMenu()
        {
            var user = _user;
            if (user == null)
            {
                return;
            }

            var dynamicfields = user.Dynamicfields;

            var tmpIcon = ContextMenuIconWrapper.Instance[ContextMenuIconWrapper.IconIndex.Info];
            var command = new DelegateCommand<object>(OnShowUserDetails2);
            var item = new ContextMenuItemViewModel<object>(tmpIcon, Resources.ShowUserInfoContextMenu, ShowDetailsCommand, this);
            ContextMenuItems.Add(item);

            ContextMenuItems.Add(null);

            ContextMenuBuilder.CreateDynamicfieldMenuItem(ContextMenuItems, _user.Dynamicfields, DynamicfieldDataType.Phonenumber, ContextMenuIconWrapper.IconIndex.Answer, Resources.ContextMenuItemCallTitle, OnCallPhonenumber, CanCallPhonenumber);
            ContextMenuBuilder.CreateDynamicfieldMenuItem(ContextMenuItems, _user.Dynamicfields, DynamicfieldDataType.IMAddress, ContextMenuIconWrapper.IconIndex.Im, Resources.ContextMenuItemChatTitle, OnSendChatMessage, CanSendChatMessage);
            ContextMenuBuilder.CreateDynamicfieldMenuItem(ContextMenuItems, _user.Dynamicfields, DynamicfieldDataType.EmailAddress, ContextMenuIconWrapper.IconIndex.Email, Resources.ContextMenuItemEmailTitle, OnSendEmail, CanSendEmail);
        }

        private bool CanCallPhonenumber(object obj)
        {
            return true;
        }

        /// <summary>
        /// Menu items pass the IDynamicfield as the parameter; any other object is ignored, and no
        /// call is placed when there is no current user.
        /// </summary>
        private void OnCallPhonenumber(object obj)
        {
            var dynamicfield = obj as IDynamicfield;
            if (dynamicfield != null)
            {
                ModuleMainWindowModule.Client.CurrentUser?.CallService.MakeCall(dynamicfield.Value);
            }
        }

        private bool CanSendChatMessage(object number)
        {
            return true;
        }

        private void OnSendChatMessage(object obj)
        {
            var dynamicfield = obj as IDynamicfield;
            if (dynamicfield != null)
            {
                ModuleMainWindowModule.Client.SendChat(dynamicfield.Value);
            }
        }

        private bool CanSendEmail(object number)
        {
            return true;
        }

        private void OnSendEmail(object obj)
        {
            var dynamicfield = obj as IDynamicfield;
            if (dynamicfield != null)
            {
                ModuleMainWindowModule.Client.SendEmail(dynamicfield.Value);
            }
        }

        /// <summary>
        /// Enabled only when the user has a primary extension; a null user yields false rather than
        /// throwing.
        /// </summary>
        private bool CanInitiateCall(object obj)
        {
            return _user?.HavePrimaryExtension == true;
        }

        /// <summary>
        /// Dials the user's extension and passes the title along. Nothing happens when there is no
        /// current user or no call service.
        /// </summary>
        private void OnInitiateCall(object obj)
        {
            var u = _user;
            if (u != null)
            {
                ModuleMainWindowModule.Client.CurrentUser?.CallService?.MakeCall(u.Extension, u.Title);
            }
        }

        private bool CanShowUserDetails(object obj)
        {
            return _allowUserDetails;
        }

        /// <summary>
        /// Reaches the shell through the main window's DataContext. If that is not an
        /// IShellViewModel, the cast throws InvalidCastException, which is logged with this row's
        /// ObjectId instead of reaching the command.
        /// </summary>
        private void OnShowUserDetails(object obj)
        {
            try
            {
                var mainWindow = Application.Current.MainWindow;
                if (mainWindow != null)
                {
                    ((IShellViewModel)mainWindow.DataContext).ShowUserDetailsWindow(_user);
                }
            }
            catch (Exception ex)
            {
                p_log.Error($"Error when trying to display userdetails window for userid: {ObjectId}", ex);
            }
        }

        /// <summary>
        /// Same steps and logging as OnShowUserDetails; CreateContextMenu wraps it in its own
        /// command.
        /// </summary>
        private void OnShowUserDetails2(object o)
        {
            try
            {
                var mainWindow = Application.Current.MainWindow;
                if (mainWindow != null)
                {
                    ((IShellViewModel)mainWindow.DataContext).ShowUserDetailsWindow(_user);
                }
            }
            catch (Exception ex)
            {
                p_log.Error($"Error when trying to display userdetails window for userid: {ObjectId}", ex);
            }
        }

        public string Description => ToolTip;

        public bool HasUserInfoList => UserInfoList.Any();

        public ContentItemType ContentType { get; }

        /// <summary>
        /// Invalid pairs are dropped silently, and titles are not checked for duplicates here, so
        /// replacing an existing row must go through UpdateUserInfo.
        /// </summary>
        public void AddUserInfo(string title, string value, bool isHint = false)
        {
            var keypair = new UserInfoKeyPair(title, value, isHint);
            if (keypair.IsValid)
            {
                UserInfoList.Add(keypair);
            }
        }

        public DelegateCommand<object> ShowDetailsCommand { get; }

        public DelegateCommand<object> CallCommand { get; }

        /// <summary>
        /// Only HaveCall is read, even when the change notification was AggregatedLineState.
        /// </summary>
        private void UpdateLineState(IUser user)
        {
            InCall = user.HaveCall;
        }

        private AggregatedAvailability _availability;

        public AggregatedAvailability Availability
        {
            get { return _availability; }
            set { Set(ref _availability, value); }
        }

        private void SetAvailability(AggregatedAvailability availability)
        {
            Availability = availability;
        }

        private string _compactStatusText;
        public bool HasTeamsStatus
        {
            get => _hasTeamsStatus;
            set => Set(ref _hasTeamsStatus, value);
        }

        public PresenceStatus TeamsAvailability
        {
            get => _teamsAvailability;
            set => Set(ref _teamsAvailability, value);
        }

        /// <summary>
        /// Compared case-insensitively, so a change in letter case alone keeps the old text and
        /// raises no notification.
        /// </summary>
        public string TeamsActivity
        {
            get => _teamsActivity;
            set
            {
                if (string.Equals(_teamsActivity, value, StringComparison.InvariantCultureIgnoreCase)) return;

                _teamsActivity = value;
                OnPropertyChanged(nameof(TeamsActivity));
            }
        }

        public bool InCall
        {
            get { return _inCall; }
            set { Set(ref _inCall, value); }
        }

        /// <summary>
        /// HaveCompactStatusText is computed, so it is notified by hand whenever Set returns true
        /// for this property.
        /// </summary>
        public string CompactStatusText
        {
            get { return _compactStatusText; }
            set
            {
                if (Set(ref _compactStatusText, value))
                {
                    OnPropertyChanged("HaveCompactStatusText");
                }
            }
        }
        public bool HaveCompactStatusText => !string.IsNullOrWhiteSpace(CompactStatusText);

        public bool ShowDetailsButtonIsVisible => _allowUserDetails;

        /// <summary>
        /// Protected so derived rows can disable details. Besides clearing the flag, it notifies
        /// the visibility binding and makes the command re-query CanShowUserDetails.
        /// </summary>
        protected void HideShowDetailsButton()
        {
            _allowUserDetails = false;
            OnPropertyChanged("ShowDetailsButtonIsVisible");
            ShowDetailsCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// A null picture leaves the current Image in place instead of clearing it.
        /// </summary>
        private void SetPicture(BitmapImage picture)
        {
            if (picture != null)
            {
                Image = picture;
            }
        }

        /// <summary>
        /// Example: code "Away" with description "Back at 3" gives the compact text "Away, Back at
        /// 3". With only the description it is that text alone, and with neither it is empty. The
        /// three subtitle lines get the code, the description and the diversion message, each empty
        /// when blank.
        /// </summary>
        private void SetDiversionStatus(IUser user)
        {
            if (user == null)
            {
                return;
            }

            var divmsg = user.DiversionMessage;
            var havedivmsg = !string.IsNullOrWhiteSpace(divmsg);

            var statusCode = user.DiversionCode;
            var haveStatusCode = !string.IsNullOrWhiteSpace(statusCode);

            var statusText = user.PresenceDescription;
            var haveStatusText = !string.IsNullOrWhiteSpace(statusText);

            var compactStatus = "";
            if (haveStatusCode)
            {
                compactStatus += statusCode;
            }

            if (haveStatusText)
            {
                // Any() tests whether a code was already appended, so the ", " separator appears
                // only between the two parts.
                compactStatus = compactStatus.Any() ? $"{compactStatus}, {statusText}" : statusText;
            }

            CompactStatusText = compactStatus;

            Subtitle = haveStatusCode ? statusCode : string.Empty;
            SubSubtitle = haveStatusText ? statusText : string.Empty;
            // The diversion message is shown wrapped in double quotes.
            SubSubSubtitle = havedivmsg ? $"\"{divmsg}\"" : string.Empty;
        }

        /// <summary>
        /// A null user falls back to no Teams status, Offline and an empty activity.
        /// </summary>
        private void SetTeamsStatus(IUser user)
        {
            HasTeamsStatus = user?.HasTeamsStatus ?? false;
            TeamsAvailability = user?.TeamsAvailability ?? PresenceStatus.Offline;
            TeamsActivity = user?.TeamsActivity ?? "";
        }

        private void SetUserInfoItems(IUser user)
        {
            if (user == null)
            {
                return;
            }

            AddUserInfo(Resources.TooltipExtension, user.Extension);
            AddUserInfo(Resources.TooltipTitle, user.OrganizationalTitle);
            AddUserInfo(Resources.TooltipDepartment, user.OrganizationalUnit);
            AddUserInfo(Resources.TooltipCity, user.Location);

            // Teams rows follow the four directory rows. The localized presence is produced
            // without a log writer, so unsupported values are not logged here.
            if (user.HasTeamsStatus)
            {
                AddUserInfo(Resources.TooltipLyncAvailability, GetLocalizedTeamsPresence(user.TeamsAvailability));
                AddUserInfo(Resources.TooltipLyncActivity, user.TeamsActivity);
                AddUserInfo(Resources.TooltipLyncNote, user.TeamsNote);
                AddUserInfo(Resources.TooltipLyncLocation, user.TeamsLocation);
            }
        }

        /// <summary>
        /// Runs on whichever thread raises the event. TeamsAvailability, TeamsActivity and
        /// HasTeamsStatus are assigned directly on that thread; the other updates and all tooltip
        /// changes are queued through RunOnUiThread.
        /// </summary>
        private void OnUser_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (sender == null || e == null)
            {
                return;
            }

            // The handler is subscribed only to _user, so the sender is cast without a type check.
            var user = (IUser)sender;

            switch (e.PropertyName)
            {
                case nameof(IUser.Picture):
                    LanbeNoObject.RunOnUiThread<BitmapImage>(SetPicture, user.Picture);
                    break;
                case nameof(IUser.TeamsAvailability):
                    TeamsAvailability = user.TeamsAvailability;
                    LanbeNoObject.RunOnUiThread<string, string>(UpdateUserInfo, Resources.TooltipLyncAvailability, GetLocalizedTeamsPresence(user.TeamsAvailability));
                    break;
                case nameof(IUser.TeamsActivity):
                    TeamsActivity = user.TeamsActivity;
                    LanbeNoObject.RunOnUiThread<string, string>(UpdateUserInfo, Resources.TooltipLyncActivity, user.TeamsActivity);
                    break;
                case nameof(IUser.TeamsNote):
                    LanbeNoObject.RunOnUiThread<string, string>(UpdateUserInfo, Resources.TooltipLyncNote, user.TeamsNote);
                    break;
                case nameof(IUser.TeamsLocation):
                    LanbeNoObject.RunOnUiThread<string, string>(UpdateUserInfo, Resources.TooltipLyncLocation, user.TeamsLocation);
                    break;
                case nameof(IUser.HasTeamsStatus):
                    HasTeamsStatus = user.HasTeamsStatus;
                    break;
                case nameof(IUser.Availability):
                    LanbeNoObject.RunOnUiThread<AggregatedAvailability>(SetAvailability, user.Availability);
                    break;
                case nameof(IUser.HaveCall):
                // Both line-state notifications re-read HaveCall through UpdateLineState.
                case nameof(IUser.AggregatedLineState):
                    LanbeNoObject.RunOnUiThread<IUser>(UpdateLineState, user);
                    break;
                case nameof(IUser.DiversionCode):
                // Any of these re-derives the compact text and all three subtitle lines together
                // from the user's current values.
                case nameof(IUser.PresenceStatus):
                case nameof(IUser.PresenceDescription):
                case nameof(IUser.DiversionMessage):
                case nameof(IUser.IsDiverted):
                    LanbeNoObject.RunOnUiThread<IUser>(SetDiversionStatus, user);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Finds the row by case-insensitive title and returns early if its value is already
        /// identical. Otherwise it removes that row, and a non-empty note is appended at the end,
        /// so the row moves. For example, changing the note from "Lunch" to "Meeting" puts the note
        /// row after location. A whitespace-only note is still dropped by AddUserInfo. UserInfoList
        /// is a plain List, so both paths raise a property change to refresh bindings.
        /// </summary>
        private void UpdateUserInfo(string title, string note)
        {
            var currentItem = UserInfoList.FirstOrDefault(item => string.Equals(item.Title, title, StringComparison.InvariantCultureIgnoreCase));
            if (currentItem != null)
            {
                if (string.Equals(currentItem?.Value, note, StringComparison.InvariantCulture))
                {
                    return;
                }

                try
                {
                    UserInfoList.Remove(currentItem);
                }
                catch (Exception ex)
                {
                    p_log.Error("Error when removing old user info item", ex);
                }
            }

            if (string.IsNullOrEmpty(note))
            {
                OnPropertyChanged(nameof(UserInfoList));
            }
            else
            {
                try
                {
                    AddUserInfo(title, note);
                }
                catch (Exception ex)
                {
                    p_log.Error("Error when updating user info item with new data", ex);
                }

                OnPropertyChanged(nameof(UserInfoList));
            }
        }

        /// <summary>
        /// Several statuses share the busy label. None and any unlisted value fall back to
        /// Resources.Available, logged at debug level only when a log writer is passed.
        /// </summary>
        private static string GetLocalizedTeamsPresence(PresenceStatus status, LogWriter log = null)
        {
            switch (status)
            {
                case PresenceStatus.Offline:
                    return Resources.LyncAvailabilityOffline;

                case PresenceStatus.Available:
                    return Resources.LyncAvailabilityAvailable;

                case PresenceStatus.AvailableInCall:
                    return Resources.LyncAvailabilityAway;

                case PresenceStatus.Busy:
                    return Resources.LyncAvailabilityBusy;

                case PresenceStatus.DoNotDisturb:
                    return Resources.LyncAvailabilityDnd;

                case PresenceStatus.BeRightBack:
                    return Resources.LyncAvailabilityBrb;

                case PresenceStatus.NotForeground:
                    return Resources.LyncAvailabilityBusy;

                case PresenceStatus.Custom4512:
                    return Resources.Available;

                case PresenceStatus.OffWork:
                    return Resources.LyncAvailabilityBusy;

                case PresenceStatus.None:
                default:
                    log?.Debug($"Unsupported lync availability received '{status}'");
                    return Resources.Available;
            }
        }

        /// <summary>
        /// Only the disposing path detaches from the user and clears the tooltip list. The base
        /// Dispose runs on every call that passes the early return.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_disposed) return;

            if (disposing)
            {
                var user = _user;
                if (user != null)
                {
                    user.PropertyChanged -= OnUser_PropertyChanged;
                }
                UserInfoList.Clear();
            }

            _disposed = disposing;
            base.Dispose(disposing);
        }
    }
}
