/*
 * Builds the overview pane's fixed list of item view models and keeps them in step with the
 * client's current user. The constructor fills Items in display order, then subscribes to
 * navigation events and to the client service's PropertyChanged. A CurrentUser change drives
 * LoadUser, which moves the event subscriptions from the old user and its call, voicemail and
 * group services to the new one. LoadUser then pushes that user's name, extension, presence, line
 * state, Teams status, statistics and visibility flags into the items. Later property changes on
 * the user or its services refresh only the matching item, mostly through RunOnUiThread.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using Welnolin;
using Welnolin.LanbeNo.Presence;
using ModuleMainWindow.Health;
using ModuleMainWindow.Helpers;
using Prism.Commands;
using Prism.Events;
using LanbeNo.Ui;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Infrastructure.Properties;
using Welnolin.LanbeNo.Softphone;

namespace ModuleMainWindow.Overview
{
    public class OverviewViewModel : BaseViewModel, IOverviewViewModel
    {
        #region Private fields

        /// <summary>
        /// Child writer named overview under the ui log channel; every verbose call is guarded by
        /// IsVerboseEnabled, so message strings are built only when verbose logging is on.
        /// </summary>
        private readonly LogWriter _log;

        private OverviewGroupHeaderTwoRowViewModel _userInfoHeader;
        private OverviewPresenceViewModel _presenceView;
        private OverviewRetrieveCallViewModel _retrieveCallViewModel;
        private OverviewCallProfilesViewModel _callProfileOverview;
        private OverviewActionViewModel _openPhoneViewModel;
        private OverviewTwinningModeViewModel _twinningMode;
        private OverviewCallStatisticsSummaryViewModel _callStatisticsSummary;
        private OverviewMissedCallsViewModel _newMissedCallsHeader;
        private OverviewNewVoicemailsViewModel _newVoicemailsViewModel;
        private OverviewGroupsViewModel _groupsOverview;
        /// <summary>
        /// User whose events are currently subscribed; LoadUser compares against it by reference,
        /// and the update helpers read it so they do nothing when no user is loaded.
        /// </summary>
        private IUser _currentUser;

        #endregion Private fields
        
        /// <summary>
        /// Items keep the order of the Add calls in the constructor; the fields above hold
        /// references so handlers can update each item in place without searching the collection.
        /// </summary>
        public ObservableCollection<IViewModel> Items { get; } = new ObservableCollection<IViewModel>();

        public OverviewViewModel()
        {
            _log = Platform.Current.GetLogWriter("ui")["overview"];

            if(_log.IsVerboseEnabled)
                _log.Verbose("Initializing..");

            //NavigationService to monitor if foreground changed
            IClientService service = ModuleMainWindowModule.Client;
            // ThreadOption.UIThread makes Prism deliver OnNavigationEvent on the UI thread, so it
            // can touch the item view models directly.
            service.EventAggregator.GetEvent<NavigationEvent>().Subscribe(OnNavigationEvent, ThreadOption.UIThread);
            
            //Setup user name etc.
            _userInfoHeader = new OverviewGroupHeaderTwoRowViewModel(string.Empty);
            Items.Add(_userInfoHeader);

            
            _presenceView = new OverviewPresenceViewModel();
            Items.Add(_presenceView);

            string menuButtonText = Resources.MenuItemClearPresence;

            // One command instance backs both the action item and its context menu entry;
            // CanOpenPhone always returns true, so the predicate never disables it, and executing
            // it calls ClearPresence on the client.
            var openPhoneCommand = new DelegateCommand<OverviewActionViewModel>(OnOpenPhone, CanOpenPhone);
            
            _openPhoneViewModel = new OverviewActionViewModel(menuButtonText, "H", openPhoneCommand, Resources.ToolTipClearPresence);

            var menuItem = new ContextMenuItemViewModel<OverviewActionViewModel>(ContextMenuIconWrapper.Instance[ContextMenuIconWrapper.IconIndex.ClearPresence], menuButtonText, openPhoneCommand, null, string.Empty, false);
            _openPhoneViewModel.ContextMenuItems.Add(menuItem);

            Items.Add(_openPhoneViewModel);

            _twinningMode = new OverviewTwinningModeViewModel();
            Items.Add(_twinningMode);

            _retrieveCallViewModel = new OverviewRetrieveCallViewModel();
            Items.Add(_retrieveCallViewModel);

            _callProfileOverview = new OverviewCallProfilesViewModel();
            Items.Add(_callProfileOverview);

            _callStatisticsSummary = new OverviewCallStatisticsSummaryViewModel();
            Items.Add(_callStatisticsSummary);

            _newMissedCallsHeader = new OverviewMissedCallsViewModel();
            Items.Add(_newMissedCallsHeader);
            
            _newVoicemailsViewModel = new OverviewNewVoicemailsViewModel();
            // The voicemail and group items start hidden; UpdateNewVoicemailsVisibility and
            // UpdatGroupsVisibility show them only once the user's matching service reports
            // IsStarted.
            _newVoicemailsViewModel.IsVisible = false;
            Items.Add(_newVoicemailsViewModel);     //Start disabled
            
            _groupsOverview = new OverviewGroupsViewModel();
            _groupsOverview.IsVisible = false;          //Start disabled
            Items.Add(_groupsOverview);

            // Subscribed last, so every item field that LoadUser and the update methods
            // dereference exists before a CurrentUser change can arrive.
            service.PropertyChanged += OnClientService_PropertyChanged;

            if (_log.IsVerboseEnabled)
                _log.Verbose("Initialized..");
        }
        

        #region Hight Light handling 

        private void OnNavigationEvent(NavigationRequestEventArgs obj)
        {
            // Activated goes to the missed-calls and new-voicemails items only while the overview
            // is the destination; navigating to any other region deactivates both.
            if (obj.Destination == ShellViewVisibleRegion.OverviewView)
            {
                _newMissedCallsHeader.Activated();
                _newVoicemailsViewModel.Activated();
            }
            else
            {
                _newMissedCallsHeader.Deactivated();
                _newVoicemailsViewModel.Deactivated();
            }

        }

        #endregion

        #region Events handling 

        private void OnClientService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if(sender == null || e == null)
                return;

            // Only CurrentUser changes matter here, and the new value is read from the module's
            // client rather than from the sender.
            if (e.PropertyName == nameof(IClientService.CurrentUser))
            {
                LoadUser(ModuleMainWindowModule.Client.CurrentUser);
            }
        }

        private void LoadUser(IUser newUser)
        {
            if (_log.IsVerboseEnabled)
                _log.Verbose("LoadUser called..");

            IUser oldUser = _currentUser;
            // This is a reference comparison, so raising CurrentUser again with the same user
            // object does nothing and handlers are never attached twice.
            if (oldUser != newUser)
            {
                // Handlers come off the old user and its three services before _currentUser is
                // replaced, so later events from that user no longer reach this view model.
                if (oldUser != null)
                {
                    if (_log.IsVerboseEnabled)
                        _log.Verbose("Unloading old user..");

                    oldUser.PropertyChanged -= OnUser_PropertyChanged;
                    oldUser.VoicemailService.PropertyChanged -= VoicemailService_PropertyChanged;
                    oldUser.GroupService.PropertyChanged -= GroupService_PropertyChanged;
                    oldUser.CallService.PropertyChanged -= CallService_PropertyChanged;
                }

                _currentUser = newUser;

                // A null new user leaves _currentUser null with no subscriptions, while the
                // header, presence and visibility values keep whatever the previous user set.
                if (newUser != null)
                {
                    if (_log.IsVerboseEnabled)
                        _log.Verbose("Loading new user..");

                    newUser.PropertyChanged += OnUser_PropertyChanged;
                    newUser.VoicemailService.PropertyChanged += VoicemailService_PropertyChanged;
                    newUser.GroupService.PropertyChanged += GroupService_PropertyChanged;
                    newUser.CallService.PropertyChanged += CallService_PropertyChanged;
                    
                    LoadDisplayname(newUser.Title);
                    LoadAddress(newUser.Extension);

                    // Presence and line state are loaded here and then follow the user's matching
                    // property changes.
                    UpdateFixedDevicePresence(newUser);
                    UpdateFixedDeviceLineState(newUser);
                    UpdateTeamsStatus(newUser);
                    _callStatisticsSummary.LoadStatistics(newUser.Statistics);

                    // Visibility is computed here as well as in the IsStarted handlers, because
                    // those handlers only react to a change raised after subscription.
                    UpdateNewVoicemailsVisibility();
                    UpdatGroupsVisibility();

                    // The clear-presence action is shown only while the user is diverted;
                    // OnUser_PropertyChanged recomputes this on diversion and presence changes.
                    _openPhoneViewModel.IsVisible = newUser.IsDiverted;
                }
            }
        }

        private void CallService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == null || e == null)
                return;

            if (!(sender is ICallService callService))
                return;

            // A HaveActiveCall change refreshes the line state for the current user, queued to the
            // UI thread with the user captured at event time.
            if (e.PropertyName == nameof(ICallService.HaveActiveCall))
            {
                IUser user = _currentUser;
                if (user != null)
                    LanbeNoObject.RunOnUiThread(UpdateFixedDeviceLineState, user);
            }
        }

        private void GroupService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == null || e == null)
                return;

            if (!(sender is IGroupService groupService))
                return;

            // Only IsStarted matters here; the visibility update runs on the UI thread and rereads
            // _currentUser when it runs there.
            if (e.PropertyName == nameof(IGroupService.IsStarted))
                LanbeNoObject.RunOnUiThread(UpdatGroupsVisibility);
        }

        private void VoicemailService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == null || e == null)
                return;

            if (!(sender is IVoicemailService voicemailService))
                return;

            if (e.PropertyName == nameof(IVoicemailService.IsStarted))
                LanbeNoObject.RunOnUiThread(UpdateNewVoicemailsVisibility);
        }

        private void OnUser_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == null || e == null)
                return;

            IUser user = _currentUser;
            if (user == null)
                return;

            // Cases are grouped by the item they affect: diversion and presence fields refresh the
            // presence tile, line state and forward destination refresh the line tile, and Teams
            // fields refresh the Teams tile; unlisted properties are ignored.
            switch (e.PropertyName)
            {
                case nameof(IContentItem.Title):
                    LoadDisplayname(_currentUser.Title);
                    break;
                case nameof(IUser.HasPresenceMonitor):
                case nameof(IUser.DiversionCode):
                case nameof(IUser.DiversionMessage):
                case nameof(IUser.PresenceStatus):
                    // Visibility is set on the calling thread, while the presence tile update is
                    // queued to the UI thread.
                    _openPhoneViewModel.IsVisible = user.IsDiverted;
                    LanbeNoObject.RunOnUiThread(UpdateFixedDevicePresence, user);
                    break;
                case nameof(IUser.AggregatedLineState):
                case nameof(IUser.UnconditionalForwardDestination):
                    LanbeNoObject.RunOnUiThread(UpdateFixedDeviceLineState, user);
                    break;
                case nameof(IUser.TeamsActivity):
                case nameof(IUser.HasTeamsStatus):
                case nameof(IUser.TeamsAvailability):
                    LanbeNoObject.RunOnUiThread(UpdateTeamsStatus, user);
                    break;
                case nameof(IUser.Statistics):
                    _callStatisticsSummary.LoadStatistics(user.Statistics);
                    break;
                
            }
        }

        /// <summary>
        /// Does nothing when no current user is loaded; it is called after LoadUser or from a
        /// service that belongs to that user.
        /// </summary>
        private void UpdatGroupsVisibility()
        {
            IUser user = _currentUser;
            if (user == null)
                return;
            _groupsOverview.IsVisible = user.GroupService.IsStarted;
        }

        private void UpdateNewVoicemailsVisibility()
        {
            IUser user = _currentUser;
            if (user == null)
                return;
            _newVoicemailsViewModel.IsVisible = user.VoicemailService.IsStarted;
        }

        private void UpdateFixedDeviceLineState(IUser user)
        {
            // Both values are passed to each formatter call, so a change in either one is
            // reflected in the colour, glyph and description.
            SPLineState lineStatus = user.AggregatedLineState;
            Uri unconditionalForwardDestination = user.UnconditionalForwardDestination;

            SolidColorBrush linestatusColor = DeviceStatusFormatter.GetLineStatusColor(lineStatus, unconditionalForwardDestination);
            string glyph = DeviceStatusFormatter.GetLineStatusGlyph(lineStatus, unconditionalForwardDestination);
            string lineDescription = DeviceStatusFormatter.GetLineStateDescription(lineStatus, unconditionalForwardDestination);

            OverviewPresenceViewModel viewModel = _presenceView;
            if (viewModel != null)
            {
                if (_log.IsVerboseEnabled)
                    _log.Verbose($"UpdateFixedDeviceLinceState() : status:'{lineStatus}', forwarding-dest:'{unconditionalForwardDestination}'");

                viewModel.FixedDeviceLinestate.Background = linestatusColor;
                viewModel.FixedDeviceLinestate.Glyph = glyph;
                viewModel.FixedDeviceLinestate.Title = lineDescription;
            }

            // The retrieve-call item receives the user on every line-state refresh, including
            // refreshes triggered by HaveActiveCall changes.
            _retrieveCallViewModel.User = user;
        }

        private void UpdateFixedDevicePresence(IUser user)
        {
            PresenceStatus status = user.PresenceStatus;
            string divCode = user.DiversionCode;
            bool isDiverted = user.IsDiverted;
            // The formatted diversion message becomes the tile subtitle, and the description is
            // built from status, diversion code and presence description, with null as the last
            // argument.
            string divMessage = DeviceStatusFormatter.GetPresenceMessage(user.DiversionMessage);
            string divDescription = user.PresenceDescription;

            SolidColorBrush statusColor = DeviceStatusFormatter.GetPresenceStatusColor(status, isDiverted);
            string glyph = DeviceStatusFormatter.GetPresenceStatusGlyph(status);
            string description = DeviceStatusFormatter.GetPresenceDescription(status, divCode, divDescription, null);

            OverviewPresenceViewModel viewModel = _presenceView;
            if (viewModel != null)
            {
                if (_log.IsVerboseEnabled)
                    _log.Verbose($"UpdateFixedDevicePresence() : status:'{status}', code:'{divCode}', message:'{divMessage}', presence-desc:'{divDescription}' out-description:'{description}'");

                viewModel.FixedDevicePresence.Glyph = glyph;
                viewModel.FixedDevicePresence.Background = statusColor;
                viewModel.FixedDevicePresence.Title = description;
                viewModel.FixedDevicePresence.Subtitle = divMessage;
                // The presence tile is hidden when the user has no presence monitor, though its
                // glyph, colour and text are still updated.
                viewModel.FixedDevicePresence.IsVisible = user.HasPresenceMonitor;
            }
        }

        private void UpdateTeamsStatus(IUser user)
        {
            if(_log.IsVerboseEnabled)
                _log.Verbose("Updating teams status..");

            // Without a Teams status the tile is hidden and its previous glyph, colour and text
            // are left as they were; otherwise it is filled and made visible.
            if (!user.HasTeamsStatus)
            {
                _presenceView.TeamsStatus.IsVisible = false;
                return;
            }

            PresenceStatus teamsAvailability = user.TeamsAvailability;
            string teamsActivity = user.TeamsActivity;

            //Ok we are ready to update teams setting
            SolidColorBrush teamsColor = DeviceStatusFormatter.GetTeamsAvailabilityColor(teamsAvailability);
            // The glyph is a fixed value; only the colour and description vary with availability
            // and activity.
            string teamsGlyph = "o";
            string teamsDescriptio = DeviceStatusFormatter.GetTeamsDescription(teamsAvailability, teamsActivity);

            _presenceView.TeamsStatus.Glyph = teamsGlyph;
            _presenceView.TeamsStatus.Background = teamsColor;
            _presenceView.TeamsStatus.Title = teamsDescriptio;
            _presenceView.TeamsStatus.IsVisible = true;
        }
        
        private void LoadDisplayname(string displayname)
        {
            // Blank or whitespace names are ignored, so the header keeps the previous title; for
            // example, a user whose Title is "  " leaves the earlier name showing.
            if (!string.IsNullOrWhiteSpace(displayname))
            {
                _userInfoHeader.Title = displayname;
            }
        }

        private void LoadAddress(string address)
        {
            // The same rule applies to the subtitle: an empty or blank extension keeps the
            // previous address.
            if (!string.IsNullOrWhiteSpace(address))
            {
                _userInfoHeader.Subtitle = address;
            }
        }
        #endregion
        
        #region Event handling 
        

        private bool CanOpenPhone(OverviewActionViewModel arg)
        {
            return true;
        }

        /// <summary>
        /// Calls ClearPresence on the client; the argument passed by the command is not used.
        /// </summary>
        private void OnOpenPhone(OverviewActionViewModel obj)
        {
            ModuleMainWindowModule.Client.ClearPresence();
        }
        #endregion
    }
}
