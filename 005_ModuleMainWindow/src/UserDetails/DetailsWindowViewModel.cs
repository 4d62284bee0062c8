/*
 * Drives a per-user details window. It loads one user, fills the header, action buttons and
 * category list, and keeps them current from service events. The constructor builds the child view
 * models and categories and subscribes to image-download and buddy events. LoadUser then binds
 * everything to the user once, and Dispose undoes those subscriptions and detaches the child
 * contexts. Events that may arrive off the UI thread are marshalled through
 * LanbeNoObject.RunOnUiThread before bound state changes. Button commands accept a string, a
 * Dynamicfield or an action button view model as parameter, resolved by GetAddressFromObjectParam.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Drawing;
using LanbeNo.Ui.Infrastructure;
using Prism.Commands;
using Welnolin;
using LanbeNo.Ui.Infrastructure.Events;
using ModuleMainWindow.CommonViews;
using System.Windows.Media.Imaging;
using LanbeNo.Ui.Services;
using static ModuleMainWindow.ModuleMainWindowModule;

namespace ModuleMainWindow.UserDetails
{
    public sealed class DetailsWindowViewModel : BaseWindowViewModel, IUserDetailsContext
    {
        public DetailsWindowViewModel() : base("UserDetails", Platform.Current.GetLogWriter("UI")["UserDetailsWindowViewModel"], true, false, new System.Windows.Size(0d, 795d))
        {
            var client = Client;
            // This subscription lasts for the window's lifetime and Dispose removes it. Events for
            // other users are filtered by extension in the handler.
            client.UserDataService.ImageDownloadStatusChanged += OnUserDataService_ImageDownloadStatusChanged;

            ActivateShellCommand = new DelegateCommand(OnActivateShell);

            CurrentWindowState = WindowState.Normal;
            CurrentWindowVisible = true;

            // The child view models exist before any user is loaded. They only receive a Context
            // later, through InvalidateDataContext.
            _infoVm = new InformationViewModel();
            _callsVm = new CallsViewModel();
            _activitiesVm = new ActivitiesViewModel();
            _devicesVm = new DevicesViewModel();
            _teamsVm = new TeamsActivityViewModel();

            // Both categories are built with a data context marked as available, so a payload that
            // raises change notifications is observed by its category.
            var infoCategory = new CategoryViewModel(this,
                LanbeNo.Ui.Infrastructure.Properties.Resources.UserDetailsInformationCategoryTitle, "h", Grey,
                _infoVm, null, true, true);


            Categories = new ObservableCollection<CategoryViewModel>
            {
                infoCategory
            };

            // This category is enabled only while the loaded user allows reading activities.
            // Because that depends on the user, LoadUserInfo re-evaluates it through Invalidate.
            var activityCategoryVm = new CategoryViewModel(this,
                LanbeNo.Ui.Infrastructure.Properties.Resources.UserDetailsDiversionsCategory, "A", Grey, _activitiesVm,
                CheckIfAllowsReadingActivities, true, true);

            // This reference is kept so LoadUserInfo can refresh the category's enabled state once
            // a user is present.
            _diversionCategoryVm = activityCategoryVm;

            Categories.Add(activityCategoryVm);

            // The navigation holds only a weak reference back to this view model.
            var nav = new NavigationViewModel(this);

            Header = new HeaderViewModel();
            Navigation = nav;
            Content = new DetailsContentViewModel();
            Buttons = new ActionButtonsViewModel();

            // Buddy add and remove events arrive for any user. The handlers keep only those
            // matching the loaded user, via GetIsCurrentUser.
            var service = client.BuddyService;

            service.BuddyAdded += BuddyService_BuddyAdded;
            service.BuddyRemoved += BuddyService_BuddyRemoved;
        }

        /// <summary>
        /// Compares the buddy's user object id with the loaded user's id using culture-invariant
        /// string equality. It returns false for a null buddy or a buddy without a user. It throws
        /// if LoadUser has not yet stored an object id, so it requires a loaded user.
        /// </summary>
        private bool GetIsCurrentUser(IBuddy buddy)
        {
            var user = buddy?.User;

            if (user == null)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(_userObjectId))
            {
                throw new InvalidOperationException("We dont have any current userObjectId for the active buddy details user");
            }

            return string.Equals(_userObjectId, user.ObjectId, StringComparison.InvariantCulture);
        }

        private void BuddyService_BuddyAdded(object sender, BuddyAddedEventArgs e)
        {
            if (GetIsCurrentUser(e.Buddy))
            {
                // The window's own user is passed rather than the event's buddy, so buddy state is
                // re-read from the service for that user on the UI thread.
                LanbeNoObject.RunOnUiThread(UpdateBuddyState, _user, nameof(BuddyService_BuddyAdded));
            }
        }

        private void BuddyService_BuddyRemoved(object sender, BuddyRemovedEventArgs e)
        {
            if (GetIsCurrentUser(e.Buddy))
            {
                LanbeNoObject.RunOnUiThread(UpdateBuddyState, _user, nameof(BuddyService_BuddyRemoved));
            }
        }

        public ActionButtonsViewModel Buttons { get; }

        public HeaderViewModel Header { get; }

        public NavigationViewModel Navigation { get; }

        public DetailsContentViewModel Content { get; }

        public ObservableCollection<CategoryViewModel> Categories { get; }

        /// <summary>
        /// Resolves the user asynchronously by object id. If none is found, it only shows a warning
        /// and the window stays unbound; otherwise it hands off to LoadUser.
        /// </summary>
        public async Task LoadUserAsync(string userObjectId)
        {
            var user = await Client.GetUserWithObjectId(userObjectId);

            if (user == null)
            {
                ModuleMainWindowModule.Client.NotificationService.Warn("Unable find the the requested user");
                return;
            }

            LoadUser(user);
        }

        public void LoadUser(IUser userToLoad)
        {
            // Only the first non-null user is ever bound. Any later call returns here, even one
            // with a different user.
            if (this._user != null)
            {
                // No reason to do this again.

                return;
            }

            if (userToLoad == null)
            {
                ModuleMainWindowModule.Client.NotificationService.Warn("Unable find the the requested user");
                return;
            }

            // Both fields are set before the steps below, because the image, buddy, monitor and
            // category logic all read them.
            _user = userToLoad;
            _userObjectId = userToLoad.ObjectId;

            var existingImage = userToLoad.Picture;
            // Without a cached picture, a download is started and not awaited. Its result arrives
            // through OnUserDataService_ImageDownloadStatusChanged, matched on the extension.
            if (existingImage == null)
            {
                // Trigger the download
                ModuleMainWindowModule.Client.UserDataService.GetImageForExtensionAsync(userToLoad.Extension).Forget();
            }
            else
            {
                _haveRealPhoto = true;
                Header.Image = existingImage;
            }

            // Removing the handler before adding it keeps exactly one subscription if the same
            // user instance is handled again.
            userToLoad.PropertyChanged -= UserToLoad_PropertyChanged;
            userToLoad.PropertyChanged += UserToLoad_PropertyChanged;

            LoadUserInfo(userToLoad);

            StartMonitoring();

            UpdateOpenPhoneVisibility(userToLoad);

            UpdateBuddyState(userToLoad);

            // Points every child view model at this context so they read the newly loaded user.
            InvalidateDataContext(this);
            //Apply changes
            InvalidateWindowTitle();

            // This runs after LoadUserInfo has invalidated the activity category, so the enabled
            // filter in ReloadCategories sees the loaded user.
            Navigation.ReloadCategories();

            // Dispose sets this back to false.
            userToLoad.DetailedActivityStatusEnabled = true;
        }

        private void LoadUserInfo(IUser user)
        {
            // Both commands are created per load, and their CanExecute delegates read _user.
            Buttons.OpenPhoneViewModel.ActionButtonCommand = new DelegateCommand<object>(OnOpenPhone, CanOpenPhone);

            Buttons.ToggleFriendshipViewModel.ActionButtonCommand = new DelegateCommand<object>(OnToggleFriendship, CanToggleFriendship);

            var dynamicfields = user.Dynamicfields;
            // The three dynamic-field buttons are configured only when the user has at least one
            // dynamic field. Otherwise they keep whatever state their view models already had.
            if (dynamicfields != null && dynamicfields.Any())
            {
                CreateDynamicfieldMenuItem(user, Buttons.Calls, DynamicfieldDataType.Phonenumber, ContextMenuIconWrapper.IconIndex.Answer, OnCallPhonenumber, CanCallPhonenumber);
                CreateDynamicfieldMenuItem(user, Buttons.Email, DynamicfieldDataType.EmailAddress, ContextMenuIconWrapper.IconIndex.Email, OnSendEmail, CanSendEmail);

                CreateDynamicfieldMenuItem(user, Buttons.IM, DynamicfieldDataType.IMAddress, ContextMenuIconWrapper.IconIndex.Im, OnSendChatMessage, CanSendChatMessage);
            }

            _diversionCategoryVm.Invalidate();
        }

        /// <summary>
        /// Builds the context menu for one button from the user's dynamic fields of one data type,
        /// then sets the button's default target and tooltip. Phone defaults to the extension and
        /// email to the user's email address. IM has no default, so the first IM field with a value
        /// becomes it. Example: a user with IM fields "Work" then "Home" gets the Work value as
        /// default and two items, each labelled as title, " - ", value.
        /// </summary>
        private void CreateDynamicfieldMenuItem(IUser user, ActionButtonViewModel buttonViewModel, DynamicfieldDataType dataType, ContextMenuIconWrapper.IconIndex iconIndex, Action<object> actionMethod, Func<object, bool> canMethodFunc)
        {

            var icon = ContextMenuIconWrapper.Instance[iconIndex];
            // One command is shared by the button and all its menu items. Each item passes its
            // Dynamicfield as parameter, while the button passes the default string.
            var actionButtonCommand = new DelegateCommand<object>(actionMethod, canMethodFunc);
            List<ContextMenuItemViewModel<object>> dynamicFieldMenuItems = new List<ContextMenuItemViewModel<object>>();
            var defaultValue = dataType == DynamicfieldDataType.Phonenumber ? user.Extension :
                                dataType == DynamicfieldDataType.EmailAddress ? user.Email : null;
            foreach (var dynamicfield in user.Dynamicfields)
            {
                if (dynamicfield != null && dynamicfield.DataType == dataType && dynamicfield.HaveValue)
                {
                    if (dataType == DynamicfieldDataType.IMAddress && string.IsNullOrEmpty(defaultValue))
                    {
                        defaultValue = dynamicfield.Value;
                    }
                    var itemVm = new ContextMenuItemViewModel<object>(icon, dynamicfield.Title + " - " + dynamicfield.Value, actionButtonCommand, dynamicfield);
                    dynamicFieldMenuItems.Add(itemVm);
                }
            }
            // With a null default, the button keeps its previous command, parameter and tooltip,
            // but the menu below is still replaced.
            if (defaultValue != null)
            {
                buttonViewModel.ActionButtonCommand = actionButtonCommand;
                buttonViewModel.ActionParam = defaultValue;
                var toolTip = dataType == DynamicfieldDataType.Phonenumber ? string.Format(LanbeNo.Ui.Infrastructure.Properties.Resources.TooltipCallOrRightClickForMore, defaultValue) :
                              dataType == DynamicfieldDataType.EmailAddress ? string.Format(LanbeNo.Ui.Infrastructure.Properties.Resources.TooltipEmailOrRightClickForMore, defaultValue) :
                              dataType == DynamicfieldDataType.IMAddress ? string.Format(LanbeNo.Ui.Infrastructure.Properties.Resources.ToolTipChatOrRightClickForMore, defaultValue) : "";
                buttonViewModel.ToolTip = toolTip;
            }
            // The menu contents are swapped on the UI thread.
            LanbeNoObject.RunOnUiThread(LoadMenuItemsIntoActionButton, buttonViewModel, dynamicFieldMenuItems, nameof(CreateDynamicfieldMenuItem));
        }

        /// <summary>
        /// Replaces the menu contents and enables the button only when there is at least one item.
        /// A button with a default value but no matching fields therefore ends up disabled.
        /// </summary>
        private void LoadMenuItemsIntoActionButton(ActionButtonViewModel button, List<ContextMenuItemViewModel<object>> items)
        {
            button.ContextMenuItems.Clear();
            button.ContextMenuItems.AddRange(items);
            button.Invalidate();
            button.IsEnabled = items.Any();
        }

        private void UserToLoad_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == null || e == null)
            {
                return;
            }

            var user = this._user;
            if (user == null)
            {
                return;
            }

            // Only diversion and presence changes can affect open-phone visibility, so every other
            // property is ignored.
            switch (e.PropertyName)
            {
                case nameof(IUser.DiversionCode):
                case nameof(IUser.DiversionMessage):
                case nameof(IUser.PresenceStatus):
                    LanbeNoObject.RunOnUiThread(UpdateOpenPhoneVisibility, user, nameof(UserToLoad_PropertyChanged));
                    break;
                default:
                    break;
            }
        }

        private void UpdateOpenPhoneVisibility(IUser user)
        {
            // The button is shown only while the user is diverted and activities may be created
            // for them.
            Buttons.OpenPhoneViewModel.IsVisible = (user.AllowCreateActivities && user.IsDiverted);
        }
        private bool CheckIfAllowsReadingActivities()
        {
            return _user?.AllowReadActivities == true;
        }

        /// <summary>
        /// Ignores events for other extensions and events without an image. Only a Downloaded
        /// status that carries an image replaces the header picture.
        /// </summary>
        private void OnUserDataService_ImageDownloadStatusChanged(object sender, ImageDataEventArgs e)
        {
            if (e.Extension != _user?.Extension)
            {
                return;
            }

            var image = e.Image;
            if (image == null)
            {
                // Not a Real Photo
                return;
            }

            if (e.DownloadStatus == ImageDownloadStatus.Downloaded)
            {
                // Real Photo!
                LanbeNoObject.RunOnUiThread(SetHaveRealPhoto, true, image, nameof(OnUserDataService_ImageDownloadStatusChanged));
            }
        }
        /// <summary>
        /// Records the flag and shows the received image in the header.
        /// </summary>
        private void SetHaveRealPhoto(bool confirm, BitmapImage image)
        {
            _haveRealPhoto = confirm;
            Header.Image = image;
        }

        private bool CanCallPhonenumber(object obj)
        {
            

            return true;
        }
        private void OnCallPhonenumber(object obj)
        {
            // A blank address from any parameter form means nothing is dialled.
            var number = GetAddressFromObjectParam(obj);
            if (!string.IsNullOrWhiteSpace(number))
            {
                // Nothing happens when the client has no current user.
                Client.CurrentUser?.CallService.MakeCall(number);
            }
        }
        private bool CanSendChatMessage(object number)
        {
            // Whether chat can run depends on the button's HaveContextMenu flag, not on the
            // parameter.
            return Buttons.IM.HaveContextMenu;
        }
        private void OnSendChatMessage(object obj)
        {
            var address = GetAddressFromObjectParam(obj);
            if (!string.IsNullOrWhiteSpace(address))
            {
                Client.SendChat(address);
            }
        }

        private bool CanSendEmail(object number)
        {
            return Buttons.Email.HaveContextMenu;
        }
        private void OnSendEmail(object obj)
        {
            var address = GetAddressFromObjectParam(obj);
            if (!string.IsNullOrWhiteSpace(address))
            {
                Client.SendEmail(address);
            }
        }

        private bool CanOpenPhone(object arg)
        {
            return _user?.AllowCreateActivities == true;
        }

        private async void OnOpenPhone(object obj)
        {
            var user = _user;
            if (user is null)
            {
                throw new NullReferenceException("Cannot open phone for other user..");
            }

            // The activity list is reloaded only when OpenPhoneAsync reports success.
            if (await user.OpenPhoneAsync())
            {
                _activitiesVm.ReloadActivities();
            }
        }
        private bool CanToggleFriendship(object obj)
        {
            return true;
        }
        /// <summary>
        /// The cached _isBuddy decides between removing and creating the buddy. Exceptions are
        /// logged and count as failure, which ends in a warning notification. On success, the state
        /// is re-read from the buddy service rather than flipped locally.
        /// </summary>
        private async void OnToggleFriendship(object obj)
        {
            var user = _user;
            if (user is null)
            {
                throw new NullReferenceException("Cannot toggle friendship because other user is null..");
            }

            bool success = false;
            if (_isBuddy)
            {
                try
                {
                    var buddyService = ModuleMainWindowModule.Client.BuddyService;

                    // Removal needs the buddy's own object id, found from the user's id. A missing
                    // buddy throws inside the try and is logged.
                    var buddy = buddyService.FindBuddyForUserId(user.ObjectId) ??
                        throw new InvalidOperationException("Cannot unfriend the selected user since it is not a registered buddy..");

                    // ConfigureAwait(true) resumes on the captured context, so UpdateBuddyState
                    // and the notification run where the command was invoked.
                    success = await buddyService.RemoveBuddyAsync(buddy.ObjectId).ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    Platform.Current.GetLogWriter("UI").Error("Error when unfriending user", ex);
                }
            }
            else
            {
                try
                {
                    success = await Client.BuddyService.CreateBuddyAsync(user.ObjectId, null).ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    Platform.Current.GetLogWriter("UI").Error("Error when befriending user", ex);
                }
            }

            if (success)
            {
                UpdateBuddyState(user);
            }
            else
            {
                Client.NotificationService.Warn("Failed to toggle buddyState for user");
            }
        }
        // Process a parameter that may be a textstring OR a dynamicfield OR an actionButtonViewModel containing a textstring
        private string GetAddressFromObjectParam(object obj)
        {
            if (obj == null)
            {
                return "";
            }
            // Null or unrecognised parameters give an empty string. An action button whose
            // ActionParam is not a string gives null, which callers treat as blank through
            // IsNullOrWhiteSpace.
            if (obj is ActionButtonViewModel)
            {   // We have an Action button with a textstring as param
                return (obj as ActionButtonViewModel).ActionParam as string;
            }
            if (obj is Dynamicfield)
            {   // We have a Dynamic field as param
                var field = obj as Dynamicfield;
                return field.Value;
            }
            if (obj is string s)
            {
                return s;
            }

            return "";
        }

        /// <summary>
        /// Reads buddy membership from the service, retitles the toggle button and re-queries its
        /// CanExecute. The cast requires LoadUserInfo to have assigned a DelegateCommand to this
        /// button first.
        /// </summary>
        private void UpdateBuddyState(IUser user)
        {
            IsBuddy = ModuleMainWindowModule.Client.BuddyService.HasBuddyForUserId(user.ObjectId);

            Buttons.ToggleFriendshipViewModel.Title = _isBuddy ? LanbeNo.Ui.Infrastructure.Properties.Resources.RemoveFavoritButtonTitle : LanbeNo.Ui.Infrastructure.Properties.Resources.AddFavoritButtonTitle;
            ((DelegateCommandBase)Buttons.ToggleFriendshipViewModel.ActionButtonCommand).RaiseCanExecuteChanged();
        }

        #region Public methods

        /// <summary>
        /// Starts a device-monitor subscription for the loaded user's extension without awaiting
        /// it; the monitor is stored once the task completes. Returns false when no user is loaded.
        /// </summary>
        public bool StartMonitoring()
        {
            if (_user is IUser user)
            {
                ModuleMainWindowModule.Client.MonitorService.Subscribe(user.Extension, "UserInformationDetails").ContinueWith(ProcessSubscriptionResult).Forget();
                return true;
            }

            return false;
        }

        private void ProcessSubscriptionResult(Task<IDeviceMonitor> m)
        {
            if (m.IsCompleted)
            {
                var monitor = m.Result;
                _monitor = monitor;
            }
        }
        #endregion

        /// <summary>
        /// Makes this window visible, then queues on the dispatcher a restore of this window's
        /// state and activation of the application's main window.
        /// </summary>
        private void OnActivateShell()
        {
            if (p_log.IsVerboseEnabled)
            {
                p_log.Verbose("OnActivateShell()");
            }

            CurrentWindowVisible = true;

            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                if (p_log.IsVerboseEnabled)
                {
                    p_log.Verbose("OnActivateShell() : Activating main window");
                }

                // Restore
                CurrentWindowState = WindowState.Normal;

                var mainwindow = Application.Current.MainWindow;
                if (mainwindow is object)
                {
                    // Don't let the deactivation of the main window not hide it..
                    mainwindow.Activated -= OnMainWindow_Activated;
                    mainwindow.Deactivated -= MainWindow_Deactivated;
                    // Adding the handlers after removing them means repeated runs of the command
                    // never stack duplicate handlers.
                    mainwindow.Activated += OnMainWindow_Activated;
                    mainwindow.Deactivated += MainWindow_Deactivated;

                    mainwindow.Activate();
                }
            }));
        }

        /// <summary>
        /// Dispose passes null here to detach every child view model from this context.
        /// </summary>
        private void InvalidateDataContext(IUserDetailsContext context)
        {
            Header.Context = context;
            Buttons.Context = context;
            _infoVm.Context = context;
            _callsVm.Context = context;
            _activitiesVm.Context = context;
            _devicesVm.Context = context;
            _teamsVm.Context = context;
        }
        private void OnMainWindow_Activated(object sender, EventArgs e)
        {
            // Broadcasts the main window's activation state through the event aggregator.
            ModuleMainWindowModule.Client.EventAggregator.GetEvent<ShellActivatedEvent>().Publish(new ShellActivatedEventArgs { IsActivated = true });
        }

        private void MainWindow_Deactivated(object sender, EventArgs e)
        {
            ModuleMainWindowModule.Client.EventAggregator.GetEvent<ShellActivatedEvent>().Publish(new ShellActivatedEventArgs { IsActivated = false });
        }

        public DelegateCommand ActivateShellCommand { get; }

        public bool IsBuddy
        {
            get { return _isBuddy; }
            set
            {
                if (_isBuddy != value)
                {
                    _isBuddy = value;
                    OnPropertyChanged(nameof(IsBuddy));
                }
            }
        }

        public IUser CurrentUser { get => _user; }

        /// <summary>
        /// The title uses the loaded user's title and extension. Before LoadUser it falls back to
        /// the base title.
        /// </summary>
        public override string WindowTitle => _user is IUser user
            ? string.Format(LanbeNo.Ui.Infrastructure.Properties.Resources.UserInfoWindowTitle, user.Title, user.Extension)
            : base.WindowTitle;

        /// <summary>
        /// Records the window through SetWindow on every activation. When always-on-top is on and
        /// the window is not minimized, it also makes the window topmost.
        /// </summary>
        internal void OnWindowActivated(object sender, EventArgs e)
        {
            var window = sender as System.Windows.Window;

            SetWindow(window);

            if (window is object
                && CurrentWindowState != System.Windows.WindowState.Minimized
                && ShowAlwaysOnTop
                && !window.Topmost)
            {
                // Set the window topmost.
                window.Topmost = true;
            }
        }

        /// <summary>
        /// When always-on-top is on, a deactivated window that is not minimized and has lost
        /// topmost is made topmost and activated again. This keeps it in front of the window that
        /// took focus.
        /// </summary>
        internal void OnWindowDeactivated(object sender, EventArgs e)
        {
            if (sender == null)
            {
                return;
            }

            if (ShowAlwaysOnTop)
            {
                var window = sender as System.Windows.Window;
                if (window is object
                    && CurrentWindowState != System.Windows.WindowState.Minimized
                    && !window.Topmost)
                {
                    // Set the window topmost.
                    window.Topmost = true;

                    // And activate it ..
                    window.Activate();
                }
            }
        }

        /// <summary>
        /// Reverses the subscriptions made in the constructor and in LoadUser, then detaches the
        /// child contexts. It must run while ModuleMainWindowModule.Client is still available;
        /// otherwise it throws before unsubscribing from the services.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                var user = _user;
                if (user is object)
                {
                    // Turns off the detailed activity status that LoadUser enabled.
                    user.DetailedActivityStatusEnabled = false;
                    user.PropertyChanged -= UserToLoad_PropertyChanged;
                }

                var client = ModuleMainWindowModule.Client;
                if (client is null)
                {
                    throw new InvalidOperationException("No clientservice was available when user details window was being disposed.");
                }

                client.UserDataService.ImageDownloadStatusChanged -= OnUserDataService_ImageDownloadStatusChanged;

                var service = client.BuddyService;

                service.BuddyAdded -= BuddyService_BuddyAdded;
                service.BuddyRemoved -= BuddyService_BuddyRemoved;

                InvalidateDataContext(null);

                _monitor = null;
            }

            _disposed = disposing;

            base.Dispose(disposing);
        }


        private bool _disposed = false;
        private bool _isBuddy;

        private string _userObjectId;
        private IUser _user;
        private IDeviceMonitor _monitor;
        private bool _haveRealPhoto = false;

        private readonly System.Windows.Media.Color Grey = System.Windows.Media.Color.FromRgb(192, 192, 192);
        private readonly InformationViewModel _infoVm;
        private readonly CallsViewModel _callsVm;
        private readonly ActivitiesViewModel _activitiesVm;
        private readonly DevicesViewModel _devicesVm;
        private readonly TeamsActivityViewModel _teamsVm;
        private readonly CategoryViewModel _diversionCategoryVm;
    }
}
