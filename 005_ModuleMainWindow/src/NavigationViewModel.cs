/*
 * Drives the main window's navigation bar. The constructor builds eight page buttons with digit
 * hotkeys, plus separate settings, update, help and logout buttons, and subscribes to the client's
 * logon event, property changes, service state changes, update downloads and hotkeys, and to the
 * content view model's property changes. A click or hotkey goes through NavigateTo, which maps the
 * button to a page on ContentViewModel, marks the button selected and switches ActivePage. The
 * resulting ActivePage change then re-syncs the selection so that at most the matching button
 * stays selected. When a service starts or stops, its button is shown or hidden and group and
 * voicemail badges are hooked up or reset. The current user is held in _currentUser together with
 * a PropertyChanged subscription that is moved when the user switches and removed on log off.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Welnolin;
using Prism.Commands;
using Prism.Events;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Infrastructure.Properties;

namespace ModuleMainWindow
{
    /// <summary>
    /// Owns the navigation buttons and their selection state. It translates among buttons, content
    /// pages and client services in both directions, so any new page needs entries in
    /// GetButtonForPage, GetPageForButton and GetButtonForService.
    /// </summary>
    public class NavigationViewModel : BaseViewModel, INavigationViewModel
    {
        private readonly LogWriter _log;
        /// <summary>
        /// Token returned by the LoggedOnEvent subscription made in the constructor.
        /// </summary>
        private readonly SubscriptionToken _logOnSubscriptionToken;
        /// <summary>
        /// User whose PropertyChanged is hooked to UserInformation_PropertyChanged. Only LoadUser
        /// sets it and only UnloadUser clears it, so the subscription and this field stay paired.
        /// </summary>
        private IUser _currentUser;
        private BitmapImage _image;
        private string _glyph;
        private AggregatedAvailability _availability;
        private bool _inCall;
        private bool _isLoggedOn;
        private bool _isLoggingOn;
        /// <summary>
        /// Kept in a field so the one-shot exit timer started by OnExitApplication stays referenced
        /// until it fires.
        /// </summary>
        private Timer _shutdownTimer;
        private readonly NavigationButtonViewModel _buddiesButton;
        private readonly NavigationButtonViewModel _groupsButton;
        private readonly NavigationButtonViewModel _historyButton;
        private readonly NavigationButtonViewModel _activitiesButton;
        private readonly NavigationButtonViewModel _voicemailButton;
        private readonly NavigationButtonViewModel _contactsButton;
        private readonly NavigationButtonViewModel _recordingsButton;
        private readonly NavigationButtonViewModel _plannedCallsButton;
        private readonly NavigationButtonMenuItemViewModel _healthMenuItem;
        /// <summary>
        /// The eight page buttons in constructor order, which is also the hotkey digit order 1 to
        /// 8. Settings, update, help and logout are not in this list, so selection resets, hotkey
        /// visibility toggling and ResetDefaultButtonVisibility never touch them.
        /// </summary>
        private readonly ObservableCollection<NavigationButtonViewModel> _buttons = new ObservableCollection<NavigationButtonViewModel>();
        private readonly NavigationEvent _navigationEvent;
        private readonly ContentViewModel _contentViewModel;
        private readonly IHeaderViewModel _headerViewModel;
        /// <summary>
        /// Holds two entries, sign out and quit, added by CreateContextMenuItems.
        /// </summary>
        private readonly ObservableCollection<ContextMenuItemViewModel<object>> _contextMenuItems = new ObservableCollection<ContextMenuItemViewModel<object>>();
        /// <summary>
        /// One command instance shared by all eight page buttons; it receives the clicked button as
        /// its parameter.
        /// </summary>
        private readonly DelegateCommand<NavigationButtonViewModel> _navigationButtonClickCommand;
        /// <summary>
        /// Maps digit keys D1 to D9 to the button they navigate to; filled only by SetupHotkey.
        /// </summary>
        private readonly Dictionary<Key, ButtonActionMapping> _keyForButtonMapping = new Dictionary<Key, ButtonActionMapping>();
        
        public ObservableCollection<NavigationButtonViewModel> Buttons => _buttons;
        public ObservableCollection<ContextMenuItemViewModel<object>> ContextMenuItems => _contextMenuItems;

        public NavigationViewModel(IContentViewModel contentViewModel, IHeaderViewModel headerViewModel)
        {
            // The as casts mean that an argument which is not the concrete ContentViewModel or
            // HeaderViewModel throws ArgumentNullException, even when it is not null.
            _contentViewModel = contentViewModel as ContentViewModel ?? throw new ArgumentNullException("contentViewModel");
            _headerViewModel = headerViewModel as HeaderViewModel ?? throw new ArgumentNullException("headerViewModel");
            // Gives the content view model a back-reference to this instance.
            _contentViewModel.NavigationViewModel = this;
            _log = Platform.Current.GetLogWriter("ui")["NavVM"];
            _glyph = "a";

            // Cached once; NavigateToOverview publishes OverviewView and SwitchActivePage
            // publishes MainView through it.
            _navigationEvent = ModuleMainWindowModule.Client.EventAggregator.GetEvent<NavigationEvent>();

            // CanClickOverview always returns true, so the overview command is always enabled.
            ClickOverviewCommand = new DelegateCommand(OnOverviewClicked, CanClickOverview);
            SelectFirstItemCommand = new DelegateCommand<object>(OnSelectFirstItem);
            
            _navigationButtonClickCommand = new DelegateCommand<NavigationButtonViewModel>(OnNavButtonClicked);

            // Pre-incremented before each call, so the first button gets 1 and the eighth gets 8.
            // A tenth button would get the label "10" but no key, because SetupHotkey maps only 1
            // to 9.
            var hotkeyCount = 0;

            _buddiesButton = new NavigationButtonViewModel(Resources.FavoritesButtonTitle, NavigationButtonType.Colleagues, _navigationButtonClickCommand, false, null, true);
            SetupHotkey(_buddiesButton, ++hotkeyCount);
            _buttons.Add(_buddiesButton);

            _groupsButton = new NavigationButtonViewModel(Resources.GroupsButtonTitle, NavigationButtonType.Groups, _navigationButtonClickCommand, false, null, true);
            SetupHotkey(_groupsButton, ++hotkeyCount);
            _buttons.Add(_groupsButton);
            
            _activitiesButton = new NavigationButtonViewModel(Resources.DiversionsButtonTitle, NavigationButtonType.Activities, _navigationButtonClickCommand, false, null, true);
            SetupHotkey(_activitiesButton, ++hotkeyCount);
            _buttons.Add(_activitiesButton);

            _historyButton = new NavigationButtonViewModel(Resources.CallHistoryButtonTitle, NavigationButtonType.CallHistory, _navigationButtonClickCommand, false, null, true);
            SetupHotkey(_historyButton, ++hotkeyCount);
            _buttons.Add(_historyButton);

            _voicemailButton = new NavigationButtonViewModel(Resources.MessagesButtonTitle, NavigationButtonType.Voicemail, _navigationButtonClickCommand, false, null, true);
            SetupHotkey(_voicemailButton, ++hotkeyCount);
            _buttons.Add(_voicemailButton);

            _recordingsButton = new NavigationButtonViewModel(Resources.RecordingsButtonTitle, NavigationButtonType.CallRecordings, _navigationButtonClickCommand, false, null, true);
            SetupHotkey(_recordingsButton, ++hotkeyCount);
            _buttons.Add(_recordingsButton);

            _plannedCallsButton = new NavigationButtonViewModel(Resources.PlannedCallsButtonTitle, NavigationButtonType.PlannedCalls, _navigationButtonClickCommand, false, null, true);
            SetupHotkey(_plannedCallsButton, ++hotkeyCount);
            _buttons.Add(_plannedCallsButton);

            _contactsButton = new NavigationButtonViewModel(Resources.ContactsButtonTitle, NavigationButtonType.Contacts, _navigationButtonClickCommand, false, null, true);
            SetupHotkey(_contactsButton, ++hotkeyCount);
            _buttons.Add(_contactsButton);
            
            // The remaining buttons each get their own command rather than the shared navigation
            // command, and none gets a hotkey. GetPageForButton returns null for their types, so
            // they can never reach NavigateTo's page switch.
            SettingsButton = new NavigationButtonViewModel(Resources.ConfigurationButtonTitle, NavigationButtonType.Settings, new DelegateCommand<NavigationButtonViewModel>(OnActivateSettings), false, null, false);
            // Carries the ready-to-install text. OnUpdateService_DownloadStateChanged makes it
            // visible once a package is complete or a retryable failure occurs.
            UpdateButton = new NavigationButtonViewModel(Resources.UpgradeButtonTitle, NavigationButtonType.Update, new DelegateCommand<NavigationButtonViewModel>(OnInitiateUpdate), false, Resources.UpgradeReadyToInstall, true);
            
            HelpButton = new NavigationButtonViewModel(Resources.Help, NavigationButtonType.Help, new DelegateCommand<NavigationButtonViewModel>(OnHelp), false, null, false);
            // Hidden at start; OnLoggedOnStateChanged shows it only while the logon state is
            // LoggedOn.
            _healthMenuItem = new NavigationButtonMenuItemViewModel {Title = Resources.LanbeNoHealth, ClickCommand = new DelegateCommand<object>(OnHealthButtonClicked), IsVisible = false};
            var items = new List<NavigationButtonMenuItemViewModel>
            {
                _healthMenuItem,
                new NavigationButtonMenuItemViewModel {Title = Resources.UserGuideCommand, ClickCommand = new DelegateCommand<object>(OnHelpButtonOpenManualMenuItemClicked)},
                new NavigationButtonMenuItemViewModel {Title = Resources.WhatsNewContentMenuItem, ClickCommand = new DelegateCommand<object>(OnHelpButtonWhatsNewMenuItemClicked)},
                new NavigationButtonMenuItemViewModel {Title = Resources.ReportErrorContextMenu, ClickCommand = new DelegateCommand<object>(OnHelpButtonSendErrorMenuItemClicked)}
            };
            // The help button is always visible. Its click only toggles DisplayMenu, which shows
            // these four menu items.
            HelpButton.IsVisible = true;
            HelpButton.MenuItems.AddRange(items);
            
            // Its visibility is driven by the IsLoggedOn setter.
            LogoutButton = new NavigationButtonViewModel(string.Empty, NavigationButtonType.Logout, new DelegateCommand<NavigationButtonViewModel>(OnLogout), false, null, false);

            var client = ModuleMainWindowModule.Client;
            // ThreadOption.UIThread makes Prism deliver OnLoggedOnStateChanged on the UI thread.
            // The final true keeps a strong reference to the subscriber.
            _logOnSubscriptionToken = client.EventAggregator.GetEvent<LoggedOnEvent>().Subscribe(OnLoggedOnStateChanged, ThreadOption.UIThread, true);
            client.PropertyChanged += new PropertyChangedEventHandler(ClientService_PropertyChanged);
            client.ServiceStateChanged += OnClientService_ServiceStateChanged;
            client.UpdateService.DownloadStateChanged += OnUpdateService_DownloadStateChanged;
            client.HotkeyService.HotkeyDetected += HotkeyService_HotkeyDetected;
            // Subscribed through the interface parameter. Any ActivePage change, whoever makes it,
            // re-syncs button selection in ContentViewModel_PropertyChanged.
            contentViewModel.PropertyChanged += ContentViewModel_PropertyChanged;
            CreateContextMenuItems();
        }

        private void OnHealthButtonClicked(object obj)
        {
            // Acts only when the command parameter is a NavigationButtonMenuItemViewModel; any
            // other parameter, including null, does nothing.
            if (!(obj is NavigationButtonMenuItemViewModel)) return;

            // The health page is reached only from the help menu. Selection is then settled by
            // ContentViewModel_PropertyChanged, which clears all buttons unless GetButtonForPage
            // matches the page's type.
            SwitchActivePage(_contentViewModel.HealthPage);
        }

        private void ContentViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == null || e == null) return;
            // Keeps the bar consistent with whatever page is now showing, including page changes
            // that did not come from this class.
            if (e.PropertyName == "ActivePage")
            {
                var activePage = _contentViewModel.ActivePage;
                if (ReferenceEquals(activePage, _contentViewModel.SearchPage))
                {
                    // The search page has no button, so every button is deselected.
                    UnselectAllButtonsExcept(null);
                }
                else
                {
                    // Pages with no matching button give null here, which also deselects every
                    // button.
                    var navButton = GetButtonForPage(activePage);
                    UnselectAllButtonsExcept(navButton);
                }
            }
        }

        private void OnHelpButtonOpenManualMenuItemClicked(object obj)
        {
            try
            {
                var svUrl = new Uri("https://docs.vendor.example/user-guides/manual-for-windows-sv");
                var enUrl = new Uri("https://docs.vendor.example/user-guides/manual-for-windows-en");
                // When the current culture's two-letter language name is "sv" (compared ignoring
                // case), the Swedish manual is chosen, otherwise the English one. The address
                // string is passed to Process.Start; any exception is logged and not rethrown.
                Process.Start(((string.Equals(Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName.ToLower(CultureInfo.InvariantCulture), "sv",StringComparison.InvariantCultureIgnoreCase) ? svUrl : enUrl)).ToString());
            }
            catch (Exception ex)
            {
                _log.Error("Failed to launch application manual uri", ex);
            }
        }

        private void OnHelpButtonWhatsNewMenuItemClicked(object obj)
        {
            try
            {
                var svUrl = new Uri("https://docs.vendor.example/whats-new/whats-new-sv");
                var enUrl = new Uri("https://docs.vendor.example/whats-new/whats-new-en");
                // Same language choice and error handling as the manual item, applied to the
                // what's-new pages.
                Process.Start(((string.Equals(Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName.ToLower(CultureInfo.InvariantCulture), "sv",StringComparison.InvariantCultureIgnoreCase) ? svUrl : enUrl)).ToString());
            }
            catch (Exception ex)
            {
                _log.Error("Failed to launch application manual uri", ex);
            }
        }

        private void OnHelpButtonSendErrorMenuItemClicked(object obj)
        {
            // Only publishes FeedbackEvent with empty arguments; the reporting itself is left to
            // that event's subscribers.
            ModuleMainWindowModule.Client.EventAggregator.GetEvent<FeedbackEvent>().Publish(EventArgs.Empty);
        }

        /// <summary>
        /// Sets the button's visible hotkey label and, for digits 1 to 9, registers the matching
        /// top-row key. For example, digitKey 3 gives the label "3" and maps Key.D3 to
        /// NavigateTo(button). Because the dictionary indexer is used, a repeated digit replaces
        /// the earlier mapping rather than throwing.
        /// </summary>
        private void SetupHotkey(NavigationButtonViewModel button, int digitKey)
        {
            button.Hotkey = digitKey.ToString(CultureInfo.InvariantCulture);

            //  There seem to be no simple way to map the 0-9 keys inside .NET, hence the switch statement
            Key key;
            switch (digitKey)
            {
                case 1: key = Key.D1; break;
                case 2: key = Key.D2; break;
                case 3: key = Key.D3; break;
                case 4: key = Key.D4; break;
                case 5: key = Key.D5; break;
                case 6: key = Key.D6; break;
                case 7: key = Key.D7; break;
                case 8: key = Key.D8; break;
                case 9: key = Key.D9; break;
                default: key = Key.None; break;
            }
            if (key != Key.None)
            {
                // The stored callback is NavigateTo, so a hotkey takes exactly the same path as a
                // click on the button.
                _keyForButtonMapping[key] = new ButtonActionMapping(NavigateTo, button);
            }
        }
        
        /// <summary>
        /// Handles two hotkey actions: showing or hiding the digit labels, and navigating by digit
        /// key.
        /// </summary>
        private void HotkeyService_HotkeyDetected(object sender, HotkeyDetectedEventArgs e)
        {
            if (e.Action == HotkeyAction.ToggleButtonHotkeyVisibility)
            {
                //  Toggle our visibility flag for all buttons
                var visible = e.State == HotkeyState.Down;
                foreach (var button in Buttons)
                {
                    // A Down state shows the labels on the eight page buttons; any other state
                    // hides them.
                    button.IsHotkeyVisible = visible;
                }
            }
            else if (e.Action == HotkeyAction.NavigateTo && e.HaveData)
            {
                //  ok, let's see if this is a keyboard key we have mapped...
                var keyAsObject = e.Data;
                // The data must be a boxed Key that SetupHotkey registered; other types or
                // unmapped keys are ignored.
                if (keyAsObject is Key && _keyForButtonMapping.TryGetValue((Key)keyAsObject, out var mapping))
                {
                    mapping.Execute();
                }
            }

        }        

        private void ClientService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == null || e == null) return;

            // Only a CurrentUser change matters here; LoadUser works out whether the user really
            // changed.
            if (e.PropertyName == "CurrentUser")
            {
                LoadUser();
            }
        }

        /// <summary>
        /// Reacts to a client service starting or stopping by updating that service's button, its
        /// badge subscription and, if needed, the visible page.
        /// </summary>
        private void OnClientService_ServiceStateChanged(object sender, ServiceStateChangedEventArgs e)
        {
            if (sender == null || e == null) return;
            // "local variable" to avoid extra dereferencings
            var service = e.Service;
            var isStarted = service.IsStarted;
            // Builds the verbose log text only when verbose logging is enabled.
            if (_log.IsVerboseEnabled) _log.Verbose($"OnServiceStateChanged() [logonState:'{ModuleMainWindowModule.Client.LogonState}'] => service:'{e.Service.GetType().Name}', started:'{isStarted}'");
            var navButton = GetButtonForService(service);
            if (navButton != null)
            {
                // Button visibility follows the started flag. Services that GetButtonForService
                // does not know give null, and no button is touched.
                navButton.IsVisible = isStarted;
            }
            // Only group and voicemail services carry badge handlers. Every other service returns
            // at the default case, so the overview fallback below runs only for these two.
            switch (service)
            {
                case IGroupService group:
                    if (isStarted)
                        group.PropertyChanged += OnGroupService_PropertyChanged;
                    else 
                    {
                        group.PropertyChanged -= OnGroupService_PropertyChanged;
                        // Clearing the count to 0 resets the badge and tooltip so a stopped
                        // service leaves no stale count behind.
                        UpdateGroupButtonWithMessageCount(0);
                    }
                    break;
                case IVoicemailService voicemail:
                    if (isStarted)
                        voicemail.PropertyChanged += OnVoicemailService_PropertyChanged;
                    else
                    {
                        voicemail.PropertyChanged -= OnVoicemailService_PropertyChanged;
                        // Same reset as for groups, applied to the voicemail button.
                        UpdateVoicemailButtonWithMessageCount(0);
                    }
                    break;
                default:
                    return;
            }

            if (!isStarted)
            {
                // When the stopped service's page is the one on screen, the bar returns to the
                // overview. For example, if voicemail stops while the voicemail page is active,
                // NavigateToOverview runs.
                var activePage = GetPageForButton(navButton);
                if (activePage != null && ReferenceEquals(activePage,_contentViewModel.ActivePage))
                {
                    //  current page is about to be disabled, navigate to overview
                    NavigateToOverview();
                }
            }
        }

        /// <summary>
        /// Maps a service to its page button by the interface it implements. The first matching
        /// case wins, so a service implementing several of these interfaces maps to the earliest
        /// one; an unknown service gives null.
        /// </summary>
        private NavigationButtonViewModel GetButtonForService(ILanbeNoService service)
        {
            if (service == null) return null;
            NavigationButtonViewModel button = null;
            switch (service)
            {
                case IActivityService _:
                    button = _activitiesButton;
                    break;

                case IGroupService _:
                    button = _groupsButton;
                    break;

                case ICallHistoryService _:
                    button = _historyButton;
                    break;

                case IBuddyService _:
                    button = _buddiesButton;
                    break;

                case IVoicemailService _:
                    button = _voicemailButton;
                    break;

                case ICallRecordingService _:
                    button = _recordingsButton;
                    break;

                case IContactService _:
                    button = _contactsButton;
                    break;

                case IPlannedCallsService _:
                    button = _plannedCallsButton;
                    break;
            }
            return button;
        }

        private void OnGroupService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == null || e == null) return;

            // The sender is cast directly, so this handler must only be attached to an
            // IGroupService, as the service state handler does.
            var service = (IGroupService)sender;
            if (e.PropertyName == "NewVoicemailTotalCount")
            {
                var newCount = service.NewVoicemailTotalCount;
                // The count is read on the calling thread, and the button update is handed to
                // RunOnUiThread.
                LanbeNoObject.RunOnUiThread(UpdateGroupButtonWithMessageCount, newCount);
            }
        }

        /// <summary>
        /// Sets the group button's badge and tooltip from a count. 0 gives the plain groups tooltip
        /// and IsOngoing false; 1 gives the single-message text; 3 formats the multiple-message
        /// text with 3. Negative counts fall through to the plain tooltip.
        /// </summary>
        private void UpdateGroupButtonWithMessageCount(int messageCount)
        {
            _groupsButton.IsOngoing = messageCount > 0;
            var tooltip = Resources.GroupsToolTip;
            if ( messageCount == 1)
            {
                tooltip = Resources.GroupVoicemailToolTipSingle;
            }
            else if (messageCount > 1)
            {
                tooltip = string.Format(Resources.GroupVoicemailToolTipMultiple, messageCount);
            }
            _groupsButton.Tooltip = tooltip;
        }

        /// <summary>
        /// Reads _currentUser rather than the sender and returns if it has already been cleared,
        /// for example by UnloadUser.
        /// </summary>
        private void UserInformation_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == null || e == null) return;

            var user = _currentUser;
            if (user == null) return;

            switch (e.PropertyName)
            {
                case "Picture":
                    try
                    {
                        var newImage = user.Picture;
                        // A null picture is ignored, so the previous image stays. Exceptions while
                        // reading the picture are logged and the handler carries on.
                        if (newImage != null)
                        {
                            Image = newImage;
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Failed to load profile picture for user", ex);
                    }
                    break;

                case "Availability":
                    // Availability and line state are applied through RunOnUiThread using the
                    // single-argument helpers SetAvailability and UpdateLineState.
                    LanbeNoObject.RunOnUiThread(SetAvailability, user.Availability);
                    break;

                case "HaveCall":
                case "AggregatedLineState":
                    LanbeNoObject.RunOnUiThread(UpdateLineState, user);
                    break;
            }
        }
        
        private void OnUpdateService_DownloadStateChanged(object sender, DownloadStatusEventArgs e)
        {
            var state = e.DownloadStatus;
            // Only PackageComplete and RetryableFail show the update button; this handler never
            // hides it.
            if (state == DownloadStatus.PackageComplete || state == DownloadStatus.RetryableFail)
            {
                UpdateButton.IsVisible = true;
            }
        }

        private void OnVoicemailService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == null || e == null) return;

            // Cast directly like the group handler. Here the count is applied straight away on the
            // calling thread, without RunOnUiThread.
            var voicemail = (IVoicemailService)sender;

            if (e.PropertyName == "NewMessagesCount")
            {
                var newCount = voicemail.NewMessagesCount;
                UpdateVoicemailButtonWithMessageCount(newCount);
            }
        }

        /// <summary>
        /// Same count-to-badge rules as UpdateGroupButtonWithMessageCount, applied to the voicemail
        /// button and its tooltip texts.
        /// </summary>
        private void UpdateVoicemailButtonWithMessageCount(int messageCount)
        {
            _voicemailButton.IsOngoing = messageCount > 0;
            var tooltip = Resources.VoiceMailToolTip;
            if ( messageCount == 1)
            {
                tooltip = Resources.VoiceMailToolTipSingle;
            }
            else if (messageCount > 1)
            {
                tooltip = string.Format(Resources.VoiceMailToolTipMultiple, messageCount);
            }
            _voicemailButton.Tooltip = tooltip;
        }

        /// <summary>
        /// Adds sign out first and quit second, each with its icon from ContextMenuIconWrapper and
        /// with this instance passed as the item's argument.
        /// </summary>
        private void CreateContextMenuItems()
        {
            var icon = ContextMenuIconWrapper.Instance[ContextMenuIconWrapper.IconIndex.Logout];
            var cmd = new DelegateCommand<object>(OnSignOut);
            var title = Resources.SignOutFromApp;
            var menuItem = new ContextMenuItemViewModel<object>(icon, title, cmd, this, string.Empty, false);
            ContextMenuItems.Add(menuItem);

            icon = ContextMenuIconWrapper.Instance[ContextMenuIconWrapper.IconIndex.Quit];
            cmd = new DelegateCommand<object>(OnExitApplication);
            title = Resources.QuitAppCommand;
            menuItem = new ContextMenuItemViewModel<object>(icon, title, cmd, this, string.Empty, false);
            ContextMenuItems.Add(menuItem);
        }
        
        private void OnSignOut(object obj)
        {
            // Only requests log off. The resulting LoggedOnEvent with NotLoggedOn then clears the
            // user, badges, button visibility and avatar in OnLoggedOnStateChanged.
            ModuleMainWindowModule.Client.LogOff();
        }
        
        private void OnExitApplication(object obj)
        {
            // The timer fires once after 2.5 s (a zero period means no repeat) and forces the
            // process to exit. It is kept in a field and not disposed, so it also acts if the
            // shutdown that Shutdown only requests has not ended the process by then.
            _shutdownTimer = new Timer(OnShutdownTimerElapsed, null, TimeSpan.FromMilliseconds(2500), TimeSpan.Zero);
            // The exit timer is armed before Dispose and Shutdown, so the forced exit is already
            // scheduled even if either of them does not return.
            ModuleMainWindowModule.Client.Dispose();
            Application.Current.Shutdown();
        }
        
        /// <summary>
        ///     Part of hack for not being able to exit app while VoipEngine is sending event 
        ///     because of missed incoming call
        /// </summary>
        private void OnShutdownTimerElapsed(object state)
        {
            // Ends the process immediately with exit code -1.
            Environment.Exit(-1);
        }

        private bool CanClickOverview()
        {
            return true;
        }

        private void OnOverviewClicked()
        {
            NavigateToOverview();
        }
        
        /// <summary>
        /// Public entry point, also used when a visible page's service stops. It clears the page
        /// history and every button selection before asking the shell to show the overview region.
        /// </summary>
        public void NavigateToOverview()
        {
            _contentViewModel.ClearPageHistory();
            UnselectAllButtonsExcept(null);
            _navigationEvent.Publish(new NavigationRequestEventArgs(ShellViewVisibleRegion.OverviewView));
        }

        /// <summary>
        /// Maps a logon state onto the bar. LoggedOn sets IsLoggedOn and clears IsLoggingOn;
        /// Unknown clears both; any other state, NotLoggedOn included, sets IsLoggingOn.
        /// </summary>
        private void OnLoggedOnStateChanged(LogonStateEventArgs e)
        {
            var isLoggingOn = e.NewState == LogonState.LoggedOn;

            if (isLoggingOn)
            {
                //  initial screen: no active navigation button
                UnselectAllButtonsExcept(null);
            }

            // The health menu item is available only while logged on.
            _healthMenuItem.IsVisible = isLoggingOn;
            
            IsLoggedOn = isLoggingOn;
            IsLoggingOn = e.NewState != LogonState.Unknown && e.NewState != LogonState.LoggedOn;

            if (e.NewState == LogonState.NotLoggedOn)
            {
                // On NotLoggedOn everything user-specific is reset: the user subscription, the
                // voicemail badge, page button visibility, a grey availability, no call and no
                // avatar.
                UnloadUser();
                UpdateVoicemailButtonWithMessageCount(0);
                ResetDefaultButtonVisibility();
                Availability = AggregatedAvailability.Grey;
                InCall = false;
                Image = null;
            }
        }

        /// <summary>
        /// Backs SelectFirstItemCommand; does nothing when no page is active.
        /// </summary>
        private void OnSelectFirstItem(object obj)
        {
            var currentPage = _contentViewModel.ActivePage;
            if (currentPage == null) return;
            currentPage.SelectFirstItem();
        }

        private void OnNavButtonClicked(NavigationButtonViewModel targetButton)
        {
            NavigateTo(targetButton);
        }

        /// <summary>
        /// Shared by button clicks and digit hotkeys. Buttons with no page return at once. If the
        /// button is already selected, the selection and page switch are skipped, but the search
        /// filter is still cleared and the first item is still selected.
        /// </summary>
        private void NavigateTo(NavigationButtonViewModel targetButton)
        {
            if (_log.IsVerboseEnabled) _log.Verbose($"Navigate to: {targetButton}");
            var nextPage = GetPageForButton(targetButton);

            if (nextPage == null) return;
            // IsSelected is set right away, while the deselection of other buttons and the page
            // switch go through RunOnUiThread, as the comment below explains.
            if (targetButton.IsSelected == false)
            {
                //  was not selected, so do it now
                targetButton.IsSelected = true;
                //  we can only manipulate the ui on the main thread, so dispatch to there if 
                // we're not there
                LanbeNoObject.RunOnUiThread(UnselectAllButtonsExcept, targetButton);
                LanbeNoObject.RunOnUiThread(SwitchActivePage, nextPage);
            }

            if (!ReferenceEquals(nextPage, _contentViewModel.SearchPage))
            {
                // we're not navigating to the search page, so unfocus the search textbox and remove any search text in it
                _headerViewModel.UnfocusAndClearSearchFilter();
            }

            // Runs on every navigation, including a click on the button that is already selected.
            LanbeNoObject.RunOnUiThread(nextPage.SelectFirstItem);
        }

        /// <summary>
        /// Inverse of GetPageForButton, matching on the page's runtime type. Pages of any other
        /// type, such as search, give null.
        /// </summary>
        private NavigationButtonViewModel GetButtonForPage(IContentPageViewModel page)
        {
            if (page == null) return null;

            NavigationButtonViewModel button;
            switch (page)
            {
                case DiversionContentViewModel _:
                    button = _activitiesButton;
                    break;

                case HistoryContentPageViewModel _:
                    button = _historyButton;
                    break;

                case BuddyContentPageViewModel _:
                    button = _buddiesButton;
                    break;

                case ContactsContentPageViewModel _:
                    button = _contactsButton;
                    break;

                case VoicemailContentPageViewModel _:
                    button = _voicemailButton;
                    break;

                case RecordingContentPageViewModel _:
                    button = _recordingsButton;
                    break;

                case GroupContentPageViewModel _:
                    button = _groupsButton;
                    break;

                case PlannedCallsContentViewModel _:
                    button = _plannedCallsButton;
                    break;

                default:
                    button = null;
                    break;
            }
            return button;
        }

        /// <summary>
        /// Resolves a button to its page on ContentViewModel by ButtonType. Settings, Update, Help
        /// and Logout give null.
        /// </summary>
        private IContentPageViewModel GetPageForButton(NavigationButtonViewModel targetButton)
        {
            if (targetButton == null) return null;

            IContentPageViewModel page;
            switch (targetButton.ButtonType)
            {
                case NavigationButtonType.Activities:
                    page = _contentViewModel.DiversionPage;
                    break;

                case NavigationButtonType.CallHistory:
                    page = _contentViewModel.HistoryPage;
                    break;

                case NavigationButtonType.Colleagues:
                    page = _contentViewModel.BuddiesPage;
                    break;

                case NavigationButtonType.Contacts:
                    page = _contentViewModel.ContactsPage;
                    break;

                case NavigationButtonType.Voicemail:
                    page = _contentViewModel.VoicemailsPage;
                    break;

                case NavigationButtonType.CallRecordings:
                    page = _contentViewModel.RecordingsPage;
                    break;

                case NavigationButtonType.Groups:
                    page = _contentViewModel.GroupsPage;
                    break;

                case NavigationButtonType.PlannedCalls:
                    page = _contentViewModel.PlannedCallsPage;
                    break;

                default:
                    page = null;
                    break;
            }
            return page;
        }

        private void SwitchActivePage(IContentPageViewModel targetPage)
        {
            // The MainView region is requested even when targetPage is null; only the ActivePage
            // assignment is skipped.
            _navigationEvent.Publish(new NavigationRequestEventArgs(ShellViewVisibleRegion.MainView));
            if (targetPage != null)
            {
                _contentViewModel.ActivePage = targetPage;
            }
        }

        /// <summary>
        /// Passing null deselects every page button. The given button is always set to selected,
        /// and other buttons are written only when they are currently selected.
        /// </summary>
        private void UnselectAllButtonsExcept(NavigationButtonViewModel selectedButton)
        {
            foreach (var button in Buttons)
            {
                if (ReferenceEquals(button, selectedButton))
                {
                    //  always reselect
                    button.IsSelected = true;
                }
                else if (button.IsSelected)
                {
                    button.IsSelected = false;
                }
            }
        }

        private void OnLogout(NavigationButtonViewModel button)
        {
            ModuleMainWindowModule.Client.LogOff();
        }

        private void OnHelp(NavigationButtonViewModel button)
        {
            // Clicking help only opens or closes its menu; the menu items carry the actions.
            button.DisplayMenu = !button.DisplayMenu;
        }

        private void OnInitiateUpdate(NavigationButtonViewModel button)
        {
            if (_log.IsVerboseEnabled) _log.Verbose("OnInitiateUpdate()");
            try
            {
                // Any exception from starting the update is logged and swallowed, so the button
                // stays usable.
                ModuleMainWindowModule.Client.UpdateService.CompleteUpdate(UpdateReason.UserRequest);
            }
            catch (Exception ex)
            {
                _log.Error("Failed to initiate client update", ex);
            }
        }

        private void OnActivateSettings(NavigationButtonViewModel button)
        {
            ShowSettings();
        }

        /// <summary>
        /// Requires the main window's DataContext to implement IShellViewModel. A failed cast or a
        /// failure inside ShowSettings is logged to the "Error" log writer. With no main window,
        /// nothing happens.
        /// </summary>
        private void ShowSettings()
        {
            try
            {
                var win = Application.Current.MainWindow;
                if (win != null)
                {
                    var shellViewModel = (IShellViewModel)win.DataContext;
                    shellViewModel.ShowSettings();
                }
            }
            catch (Exception e)
            {
                Platform.Current.GetLogWriter("Error").Error("Failed to display settings dialog", e);
            }
        }

        public DelegateCommand ClickOverviewCommand { get; }
        public DelegateCommand<object> SelectFirstItemCommand { get; }

        /// <summary>
        /// Avatar image, compared by UriSource.AbsolutePath ignoring case. A different image object
        /// with the same path is ignored. When the current image is null or has no UriSource, its
        /// path is null and any value is accepted. For example, moving from a stored image to null
        /// assigns null, because a non-null path never equals a null one.
        /// </summary>
        public BitmapImage Image
        {
            get => _image;
            set
            {
                var currentImagePath = _image?.UriSource?.AbsolutePath;
                var newImagePath = value?.UriSource?.AbsolutePath;
                if (currentImagePath == null || !string.Equals(currentImagePath, newImagePath, StringComparison.InvariantCultureIgnoreCase))
                {
                    _image = value;
                    OnPropertyChanged("Image");
                    // HaveImage is derived from _image, so it is raised together with Image.
                    OnPropertyChanged("HaveImage");
                }
            }
        }

        public bool HaveImage => _image != null;
        
        public string Glyph
        {
            get => _glyph;
            set
            {
                if (_glyph != value)
                {
                    _glyph = value;
                    OnPropertyChanged("Glyph");
                    // Raises HaveImage as well as Glyph whenever the glyph changes.
                    OnPropertyChanged("HaveImage");
                }
            }
        }
        
        public bool InCall
        {
            get => _inCall;
            set => Set(ref _inCall, value);
        }

        public AggregatedAvailability Availability
        {
            get => _availability;
            set
            {
                if (_availability != value)
                {
                    _availability = value;
                    OnPropertyChanged("Availability");
                }
            }
        }

        /// <summary>
        /// Single-argument wrapper so availability can be passed to RunOnUiThread as a method
        /// group.
        /// </summary>
        private void SetAvailability(AggregatedAvailability availability)
        {
            Availability = availability;
        }

        /// <summary>
        /// InCall follows the user's HaveCall flag; it is called for both HaveCall and
        /// AggregatedLineState changes.
        /// </summary>
        private void UpdateLineState(IUser user)
        {
            InCall = user.HaveCall;
        }

        public bool IsLoggedOn
        {
            get => _isLoggedOn;
            set
            {
                // Set reports a change, and only then is the Logout button's visibility
                // updated to match.
                if (Set(ref _isLoggedOn, value))
                {
                    LogoutButton.IsVisible = value;
                }
            }
        }

        /// <summary>
        /// Raises a change notification only when the value actually changes.
        /// </summary>
        public bool IsLoggingOn
        {
            get => _isLoggingOn;
            set
            {
                if (_isLoggingOn != value)
                {
                    _isLoggingOn = value;
                    OnPropertyChanged("IsLoggingOn");
                }
            }
        }

        public NavigationButtonViewModel UpdateButton { get; }
        public NavigationButtonViewModel LogoutButton { get; }
        public NavigationButtonViewModel HelpButton { get; }
        public NavigationButtonViewModel SettingsButton { get; }

        /// <summary>
        /// Acts only when the client's CurrentUser is a different reference from the one held. It
        /// moves the PropertyChanged subscription from the old user to the new one, copies a
        /// non-null picture and applies availability through RunOnUiThread. A null picture keeps
        /// the previous image.
        /// </summary>
        private void LoadUser()
        {
            var oldUser = _currentUser;
            var newUser = ModuleMainWindowModule.Client.CurrentUser;
            _log.Info("Load user");

            if (!ReferenceEquals(oldUser,newUser))
            {
                _log.Info("Switching user");
                if (oldUser != null)
                {
                    oldUser.PropertyChanged -= UserInformation_PropertyChanged;
                }
                _currentUser = newUser;

                if (newUser != null)
                {
                    newUser.PropertyChanged += UserInformation_PropertyChanged;
                    var image = newUser.Picture;
                    if (image != null)
                    {
                        Image = image;
                    }
                    LanbeNoObject.RunOnUiThread(SetAvailability, newUser.Availability);
                }
            }
        }
        
        /// <summary>
        /// The field is cleared before unsubscribing, so a user event that is already in flight
        /// finds null and returns. With no user held, nothing else happens.
        /// </summary>
        private void UnloadUser()
        {
            var user = _currentUser;
            _currentUser = null;
            if (user == null) { return; }
            user.PropertyChanged -= UserInformation_PropertyChanged;
        }

        /// <summary>
        /// Only the eight page buttons are reset; settings, update, help and logout keep their
        /// current visibility.
        /// </summary>
        private void ResetDefaultButtonVisibility()
        {
            foreach (var button in _buttons)
            {
                button.ResetInitialVisibility();
            }
        }

        /// <summary>
        /// Binds one button to a navigation callback so a hotkey lookup needs only Execute. It is
        /// built in SetupHotkey with NavigateTo as the callback.
        /// </summary>
        private class ButtonActionMapping
        {
            public ButtonActionMapping(Action<NavigationButtonViewModel> callback, NavigationButtonViewModel button)
            {
                Button = button;
                Callback = callback;
            }

            private Action<NavigationButtonViewModel> Callback { get; }

            private NavigationButtonViewModel Button { get; }

            public void Execute()
            {
                Callback(Button);
            }
        }
    }
}
