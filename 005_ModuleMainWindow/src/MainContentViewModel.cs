/*
 * Decides which of the shell's screens is shown (login, forgotten password, change password,
 * overview or main content) by reacting to events from the Prism event aggregator and switching a
 * set of bound visibility flags. Every navigation goes through SetViewableRegion. It records the
 * region on a stack, sets the flags in DoSetViewableRegion according to the current logon state,
 * and then activates the view model of the region's view while deactivating the others. Logon
 * state arrives through LoggedOnEvent and is kept in a field that the visibility guards read. Most
 * requests that don't fit that state leave the flags unchanged. A main view request while not
 * logged on shows the login screen instead. When an editor closes, the view steps back through the
 * stack, while the feedback and hotkey screens open as separate windows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Unity;
using Welnolin;
using Prism.Events;
using Prism.Regions;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using ModuleMainWindow.Hotkeys;

namespace ModuleMainWindow
{
	public class MainContentViewModel : BaseViewModel, IMainContentViewModel
    {
        readonly IRegionManager _regionManager;
        /// <summary>
        /// History of regions passed to SetViewableRegion, with the current one on top. It is
        /// cleared whenever MainView or LoginView is shown, so it only holds the trail since the
        /// last of those two, and NavigateBack never goes past them.
        /// </summary>
        readonly Stack<ShellViewVisibleRegion> _navigationStack;
        readonly LogWriter _log;
        /// <summary>
        /// Latest state from LoggedOnEvent. The guards in OnLogonRequested and DoSetViewableRegion
        /// read it, so it has to hold the new state before anything navigates.
        /// </summary>
        LogonState _logonState;
        bool _logOnVisible;
        bool _isLoggedOn;
        bool _isLoggingOn;
        bool _overviewVisible;
        bool _mainViewVisible;
        bool _forgotPasswordVisible;
        bool _changePasswordVisible;
        bool _systemStatisticsConsoleVisible;
        string _sessionModeName;
        /// <summary>
        /// Feedback window while it is open, or null. It is reused for repeated requests and
        /// cleared once it starts closing.
        /// </summary>
        FeedbackWindow _feedbackWindow;
        
        public MainContentViewModel(IEventAggregator eventAggregator, IRegionManager regionManager)
        {
            // Checked on its own because it is only used for subscribing here and is never stored.
            if (eventAggregator == null)
            {
                throw new ArgumentNullException(nameof(eventAggregator));
            }
            
            _regionManager = regionManager ?? throw new ArgumentNullException(nameof(regionManager));
            _log = Platform.Current.GetLogWriter("UI")["MainContentVM"];
            _navigationStack = new Stack<ShellViewVisibleRegion>();
            
            // Handlers run on the UI thread, and the true argument makes the aggregator hold a
            // strong reference to each one.
            eventAggregator.GetEvent<LoggedOnEvent>().Subscribe(OnLoggedOnStateChanged, ThreadOption.UIThread, true);
            eventAggregator.GetEvent<NavigationEvent>().Subscribe(OnNavigationEvent, ThreadOption.UIThread, true);
            eventAggregator.GetEvent<ForgotPasswordEvent>().Subscribe(OnGoToForgotPassword, ThreadOption.UIThread, true);
            eventAggregator.GetEvent<ForgotPasswordCompletedEvent>().Subscribe(OnForgotPasswordCompleted, ThreadOption.UIThread, true);
            eventAggregator.GetEvent<ChangePasswordEvent>().Subscribe(OnGoToChangePassword, ThreadOption.UIThread, true);
            eventAggregator.GetEvent<ChangePasswordCompletedEvent>().Subscribe(OnChangePasswordCompleted, ThreadOption.UIThread, true);
            eventAggregator.GetEvent<LogonEvent>().Subscribe(OnLogonRequested, ThreadOption.UIThread, true);
            eventAggregator.GetEvent<ActivityEditorCompletedEvent>().Subscribe(OnActivityEditorCompleted, ThreadOption.UIThread, true);
            // This subscription passes no thread option or reference flag, so it uses the
            // aggregator's defaults.
            eventAggregator.GetEvent<UserInformationCompletedEvent>().Subscribe(OnUserInformationCompletedEvent);
            eventAggregator.GetEvent<ActivateApplicationEvent>().Subscribe(OnActivateApplicationEvent, ThreadOption.UIThread, true);
            eventAggregator.GetEvent<FeedbackEvent>().Subscribe(OnFeedback, ThreadOption.UIThread, true);
            eventAggregator.GetEvent<FeedbackCompletedEvent>().Subscribe(OnFeedbackCompleted, ThreadOption.UIThread, true);
            eventAggregator.GetEvent<SessionModeChangedEvent>().Subscribe(OnSessionModeChanged, ThreadOption.UIThread, true);

            // System Statistics Console:
            eventAggregator.GetEvent<ShowSystemStatisticsEvent>().Subscribe(OnShowSystemStatistics, ThreadOption.UIThread, true);
            eventAggregator.GetEvent<HideSystemStatisticsEvent>().Subscribe(OnHideSystemStatistics, ThreadOption.UIThread, true);
            eventAggregator.GetEvent<HotkeysShowConfigurationEvent>().Subscribe(OnShowHotkeyConfiguration, ThreadOption.UIThread, true);
            
            // Kick things off by displaying login screen:
            LogOnVisible = true;
        }
        
        void OnHideSystemStatistics(EventArgs obj)
        {
            SystemStatisticsConsoleVisible = false;
        }

        void OnShowSystemStatistics(EventArgs obj)
        {
            SystemStatisticsConsoleVisible = true;
        }
        
        /// <summary>
        /// Published by the settings window's hotkey button; the hotkeys are edited in a window of
        /// their own.
        /// </summary>
        void OnShowHotkeyConfiguration(EventArgs obj)
        {
            // A new view and window are built on every request, with the view model resolved from
            // the module's container. The window is shown modelessly and no reference is kept, so
            // repeated requests open several windows.
            var view = new HotkeyConfigurationView { ViewModel = ModuleMainWindowModule.Container.Resolve<IHotkeyConfigurationViewModel>() };
            new Window { Title = LanbeNo.Ui.Infrastructure.Properties.Resources.ConfigureHotkeys, Content = view, SizeToContent = SizeToContent.WidthAndHeight }.Show();
        }

        void OnSessionModeChanged(SessionModeEventArgs e)
        {
            SessionModeName = e.SessionModeName;
        }

        void OnLoggedOnStateChanged(LogonStateEventArgs e)
        {
            // The state is stored before IsLoggedOn is set because that setter navigates, and the
            // guards in DoSetViewableRegion must already see the new state. Any state other than
            // LoggedOff and LoggedOn counts as logging on. Example: a change to LoggedOn sets
            // IsLoggedOn to true, which shows the overview.
            _logonState = e.NewState;
            IsLoggedOn = e.NewState == LogonState.LoggedOn;
            IsLoggingOn = e.NewState != LogonState.LoggedOff && e.NewState != LogonState.LoggedOn;
        }

        void OnLogonRequested(LogonEventArgs a)
        {
            // Once logged on, a logon request is ignored, so it can't pull the user back to the
            // login screen.
            if (_logonState != LogonState.LoggedOn)
            {
                SetViewableRegion(ShellViewVisibleRegion.LoginView);
            }
        }

        void OnGoToChangePassword(ChangePasswordEventArgs a)
        {
            SetViewableRegion(ShellViewVisibleRegion.ChangePasswordView);
        }

        void OnChangePasswordCompleted(ChangePasswordCompletedEventArgs e)
        {
            // A canceled change returns to login and a completed one goes to the main view. That
            // main view request still shows login if the state isn't LoggedOn.
            SetViewableRegion(e.WasCanceled ? ShellViewVisibleRegion.LoginView : ShellViewVisibleRegion.MainView);
        }

        void OnForgotPasswordCompleted(ForgotPasswordCompletedEventArgs a)
        {
            SetViewableRegion(ShellViewVisibleRegion.LoginView);
        }

        void OnGoToForgotPassword(ForgotPasswordEventArgs a)
        {
            SetViewableRegion(ShellViewVisibleRegion.ForgottenPasswordView);
        }

        void OnActivateApplicationEvent(ActivateApplicationEventArgs e)
        {
            OnActivateShell();

            if (e.ForceActivateMainView)
            {
                SetViewableRegion(ShellViewVisibleRegion.MainView);
            }
        }

        void OnActivateShell()
        {
            if (_log.IsVerboseEnabled)
            {
                _log.Verbose("OnActivateShell()");
            }
        }

        void OnNavigationEvent(NavigationRequestEventArgs e)
        {
            SetViewableRegion(e.Destination);
        }

        void OnActivityEditorCompleted(IActivity a)
        {
            // Closing an editor returns to the screen shown before it, as worked out by
            // NavigateBack.
            NavigateBack();
        }

        void OnUserInformationCompletedEvent(UserInformationEventArgs a)
        {
            NavigateBack();
        }
        
        void OnFeedback(EventArgs a)
        {
            var win = _feedbackWindow;

            if (win == null)
            {
                win = new FeedbackWindow(new FeedbackWindowViewModel(ModuleMainWindowModule.Client));
                // Clearing the field on Closing lets the next OnFeedback build a new window, since
                // a closed WPF window can't be shown again.
                win.Closing += OnFeedbackWindow_closing;

                _feedbackWindow = win;
            }

            // Together these bring an already open window to the front as well as showing a new
            // one.
            win.Show();
            win.Focus();
            win.Activate();
        }

        void OnFeedbackWindow_closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            _feedbackWindow = null;
        }

        void OnFeedbackCompleted(EventArgs a)
        {
            // Does nothing when no feedback window is open. Closing raises Closing, which clears
            // the field.
            _feedbackWindow?.Close();
        }
        
        void OnActivityButtonEditorCompleted(IActivityButton a)
        {
            NavigateBack();
        }

        /// <summary>
        /// The top entry is the current region, so it is dropped, and the entry below it is popped
        /// and shown again, which pushes it back. Example: [MainView, OverviewView,
        /// ChangePasswordView] drops ChangePasswordView, then re-shows OverviewView, which leaves
        /// [MainView, OverviewView]. With one entry or none, the main view is requested instead,
        /// and that shows login when not logged on.
        /// </summary>
        void NavigateBack()
        {
            if (_navigationStack.Any())
            {
                _navigationStack.Pop();
                SetViewableRegion(_navigationStack.Any() ? _navigationStack.Pop() : ShellViewVisibleRegion.MainView);
            }
            else
            {
                SetViewableRegion(ShellViewVisibleRegion.MainView);
            }
        }

        public string SessionModeName
        {
            get => _sessionModeName;
            set
            {
                // Compared with the invariant culture; null and an empty name count as different,
                // so switching between them still notifies.
                if (string.Equals(_sessionModeName, value, StringComparison.InvariantCulture))
                {
                    return;
                }

                _sessionModeName = value;
                OnPropertyChanged(nameof(this.SessionModeName));
            }
        }

        public bool OverviewVisible
        {
            get => _overviewVisible;
            set
            {
                // Each visibility flag raises PropertyChanged only when its value actually
                // changes, so the repeated assignments in DoSetViewableRegion notify the view only
                // for flags that flip.
                if (_overviewVisible == value)
                {
                    return;
                }

                _overviewVisible = value;
                OnPropertyChanged(nameof(this.OverviewVisible));
            }
        }

        public bool MainViewVisible
        {
            get => _mainViewVisible;
            set
            {
                if (_mainViewVisible == value)
                {
                    return;
                }

                _mainViewVisible = value;
                OnPropertyChanged(nameof(this.MainViewVisible));
            }
        }

        public bool LogOnVisible
        {
            get => _logOnVisible;
            set
            {
                if (_logOnVisible == value)
                {
                    return;
                }

                _logOnVisible = value;
                OnPropertyChanged(nameof(this.LogOnVisible));
            }
        }

        public bool IsLoggingOn
        {
            get => _isLoggingOn;
            set
            {
                if (_isLoggingOn == value)
                {
                    return;
                }

                _isLoggingOn = value;
                OnPropertyChanged(nameof(this.IsLoggingOn));
            }
        }

        public bool IsLoggedOn
        {
            get => _isLoggedOn;
            set
            {
                if (value == _isLoggedOn)
                {
                    return;
                }

                _isLoggedOn = value;
                OnPropertyChanged(nameof(this.IsLoggedOn));
                // Besides notifying, a change navigates: true shows the overview and false the
                // login screen. The guards read _logonState rather than this flag, so the
                // navigation only takes effect when _logonState already agrees.
                if (value)
                {
                    SetViewableRegion(ShellViewVisibleRegion.OverviewView);
                }
                else
                {
                    SetViewableRegion(ShellViewVisibleRegion.LoginView);
                }
            }
        }

        public bool ForgotPasswordVisible
        {
            get => _forgotPasswordVisible;
            set
            {
                if (value == _forgotPasswordVisible)
                {
                    return;
                }

                _forgotPasswordVisible = value;
                OnPropertyChanged(nameof(this.ForgotPasswordVisible));
            }
        }

        public bool ChangePasswordVisible
        {
            get => _changePasswordVisible;
            // Private, so only DoSetViewableRegion changes it.
            private set
            {
                if (_changePasswordVisible == value)
                {
                    return;
                }

                _changePasswordVisible = value;
                OnPropertyChanged(nameof(this.ChangePasswordVisible));
            }
        }

        public bool SystemStatisticsConsoleVisible
        {
            get => _systemStatisticsConsoleVisible;
            set
            {
                if (_systemStatisticsConsoleVisible != value)
                {
                    _systemStatisticsConsoleVisible = value;
                    OnPropertyChanged(nameof(this.SystemStatisticsConsoleVisible));
                }
            }
        }

        /// <summary>
        /// Entry point for all navigation. The region is pushed before the flags change and stays
        /// on the stack even when a guard leaves the flags alone or the change throws. Any
        /// exception is logged and swallowed, so event handlers never see it. This includes the one
        /// GetRegionNameForVisibleRegion throws for a region it has no name for.
        /// </summary>
        public void SetViewableRegion(ShellViewVisibleRegion region)
        {
            // Main and login are root screens, and clearing here keeps NavigateBack from going
            // past them. Example: LoginView then ForgottenPasswordView gives [LoginView,
            // ForgottenPasswordView], and showing LoginView again gives [LoginView].
            if (region == ShellViewVisibleRegion.MainView || region == ShellViewVisibleRegion.LoginView)
            {
                _navigationStack.Clear();
            }

            _navigationStack.Push(region);
            
            try
            {
                DoSetViewableRegion(region);
            }
            catch (Exception e)
            {
                _log.Error($"Failed to change ViewableRegion to : {region}", e);
            }
        }

        /// <summary>
        /// Maps a screen to the Prism region name that ToggleActivatedViewModel looks up. The names
        /// must match the ones the views are registered under, and any other value throws.
        /// </summary>
        string GetRegionNameForVisibleRegion(ShellViewVisibleRegion region)
        {
            switch (region)
            {
                case ShellViewVisibleRegion.OverviewView:
                    return "OverviewRegion";
                case ShellViewVisibleRegion.LoginView:
                    return "LoginRegion";
                case ShellViewVisibleRegion.MainView:
                    return "MainContentRegion";
                case ShellViewVisibleRegion.ForgottenPasswordView:
                    return "ForgotPasswordRegion";
                case ShellViewVisibleRegion.ChangePasswordView:
                    return "ChangePasswordRegion";
                default:
                    throw new InvalidEnumArgumentException();
            }
        }
        
        /// <summary>
        /// Each listed case sets all five screen flags so that one of them is true, but only when
        /// the logon state allows that screen. Otherwise the flags stay as they were. The
        /// statistics console flag is separate and is never touched here.
        /// </summary>
        void DoSetViewableRegion(ShellViewVisibleRegion region)
        {
            switch (region)
            {
                case ShellViewVisibleRegion.OverviewView:
                    if (_logonState == LogonState.LoggedOn)
                    {
                        MainViewVisible = false;
                        LogOnVisible = false;
                        ForgotPasswordVisible = false;
                        ChangePasswordVisible = false;
                        OverviewVisible = true;
                    }
                    break;
                case ShellViewVisibleRegion.ForgottenPasswordView:
                    if (_logonState != LogonState.LoggedOn)
                    {
                        OverviewVisible = false;
                        MainViewVisible = false;
                        LogOnVisible = false;
                        ForgotPasswordVisible = true;
                        ChangePasswordVisible = false;
                    }
                    break;
                case ShellViewVisibleRegion.ChangePasswordView:
                    // This guard compares the state's numeric value rather than naming a state, so
                    // it depends on the order of LogonState's members.
                    if ((int)_logonState >= 3)
                    {
                        OverviewVisible = false;
                        MainViewVisible = false;
                        ForgotPasswordVisible = false;
                        LogOnVisible = false;
                        ChangePasswordVisible = true;
                    }
                    break;
                case ShellViewVisibleRegion.LoginView:
                    if (_logonState != LogonState.LoggedOn)
                    {
                        OverviewVisible = false;
                        MainViewVisible = false;
                        ForgotPasswordVisible = false;
                        LogOnVisible = true;
                        ChangePasswordVisible = false;
                    }
                    break;
                // While not logged on, a main view request shows the login screen, which is also
                // where NavigateBack ends up when its stack runs out.
                case ShellViewVisibleRegion.MainView:
                    if (_logonState == LogonState.LoggedOn)
                    {
                        OverviewVisible = false;
                        ForgotPasswordVisible = false;
                        LogOnVisible = false;
                        MainViewVisible = true;
                        ChangePasswordVisible = false;
                    }
                    else
                    {
                        OverviewVisible = false;
                        ForgotPasswordVisible = false;
                        MainViewVisible = false;
                        LogOnVisible = true;
                        ChangePasswordVisible = false;
                    }
                    break;
                // An unlisted region only hides the overview. ToggleActivatedViewModel then throws
                // for it, and SetViewableRegion logs the exception.
                default:
                    OverviewVisible = false;
                    break;
            }

            // Runs even when the guard above skipped the flag change, so view models are switched
            // for the requested region whether or not it became visible.
            ToggleActivatedViewModel(region);
        }

        void ToggleActivatedViewModel(ShellViewVisibleRegion regionToActivate)
        {
            // If this lookup fails, the exception is caught and logged by SetViewableRegion. Only
            // the first view of the target region is used.
            var regionToActivateModel = _regionManager.Regions[GetRegionNameForVisibleRegion(regionToActivate)];
            var viewToActivate = regionToActivateModel.Views.FirstOrDefault();

            foreach (var region in _regionManager.Regions)
            {
                // Every view in every other region has its view model deactivated before the
                // target's view model is activated. If the target region has no view, its region
                // is not skipped and nothing is activated. Views that aren't UserControls with a
                // BaseViewModel DataContext are passed over.
                if (viewToActivate != null && region == regionToActivateModel)
                    continue;

                foreach (var viewRaw in region.Views)
                {
                    ((viewRaw as UserControl)?.DataContext as BaseViewModel)?.Deactivated();
                }
            }

            ((viewToActivate as UserControl)?.DataContext as BaseViewModel)?.Activated();
        }
	}
}
