/*
 * View model for the main shell window: it turns event-aggregator notifications into bindable
 * state, exposes the quit, sign-out, settings and feedback commands, and builds the systray
 * context menu. Window size and position are restored at construction from settings keyed by the
 * current display combination. Later size and position changes are written back only after a short
 * quiet period, checked by a polling timer. The window title is rebuilt from the current user and
 * its call profile service, whose events are moved whenever the client service reports a new user.
 * User, group and message detail windows are tracked in dictionaries so each opens at most once,
 * and all of them are closed on logoff. Dispose reverses the subscriptions made in the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Welnolin;
using Welnolin.IO;
using Welnolin.LanbeNo.DataObjects.Classes;
using ModuleMainWindow.Groups;
using ModuleMainWindow.Settings;
using ModuleMainWindow.UserDetails;
using ModuleMainWindow.Voicemail;
using Prism.Commands;
using Prism.Events;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Infrastructure.Helpers;
using LanbeNo.Ui.Infrastructure.Properties;
using LanbeNo.Ui.Services;

namespace LanbeNo.Ui
{
    using Unity;

    /// <summary>
    ///     This is the ViewModel class that handles the actions for the <see cref="ShellView" />
    /// </summary>
    public class ShellViewModel : BaseViewModel, IShellViewModel
    {
        #region variables

        /// <summary>
        /// Guards Dispose so cleanup runs once; it is set only after a call with dispose true, so a
        /// call with false does not block a later full cleanup.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Set to null in Dispose, so handlers that publish through it assume the instance is still
        /// alive.
        /// </summary>
        private IEventAggregator _eventAggregator;
        /// <summary>
        /// Used to resolve IClientService on demand; cleared in Dispose.
        /// </summary>
        private IUnityContainer _container;
        /// <summary>
        /// Lazily cached by GetClientService and stays null until IClientService is registered;
        /// LoadNewUser reads this field directly, so it relies on GetClientService having already
        /// filled it, which OnModuleInitializedEvent does.
        /// </summary>
        private IClientService _clientService;
        /// <summary>
        /// Subscription tokens are kept so Dispose can end each aggregator subscription made in the
        /// constructor.
        /// </summary>
        private readonly SubscriptionToken _logOnSubscriptionToken;
        private readonly SubscriptionToken _activateApplicationToken;
        private readonly SubscriptionToken _moduleInitializedEventToken;
        private readonly SubscriptionToken _sessionModeChangedEventToken;
        private readonly SubscriptionToken _recordingStatusEventToken;
        /// <summary>
        /// Mirrors the logon state and drives whether the sign-out menu item is enabled.
        /// </summary>
        private bool _isLoggedOn;
        private bool _isLoggingOn;
        /// <summary>
        /// Set by OnWindowActivated; SetAlwaysOnTop needs it and only logs a warning while it is
        /// null.
        /// </summary>
        private Window _window;
        /// <summary>
        /// IntPtr.Zero means no window is known yet, and CalculateMaxWindowHeight does nothing in
        /// that case.
        /// </summary>
        private IntPtr _windowHandle;
        private WindowState _windowState;
        private bool _currentWindowVisible;
        private SizeToContent _sizeToContent;
        private Visibility _windowVisibility;
        private double _minWindowHeight;
        private double _maxWindowHeight;
        private double _windowHeight;
        private double _windowWidth;
        private double _windowPosTop;
        private double _windowPosLeft;
        private Icon _trayIcon;
        private ImageSource _trayIconSource;
        private readonly LogWriter _log;
        private readonly LogWriter _logSettings;

        /// <summary>
        /// Snapshot of screen metrics; any change to it calls ReevaluateWindowPositions so a window
        /// left off-screen after a resolution or scale change is moved back.
        /// </summary>
        private readonly ScreenParamaters _screenParameters;

        /// <summary>
        /// Compared with tick-count differences in IsResizing; a change newer than this many
        /// milliseconds postpones saving.
        /// </summary>
        private const int WindowMoveLimit = 300; // Milliseconds delay before storing new window pos

        /// <summary>
        /// Tick counts from NativeMethods.GetTickCount taken at the last height, width and position
        /// change; they stay 0 until the first change.
        /// </summary>
        private ulong _windowHeightTickCount;
        private ulong _windowWidthTickCount;
        private ulong _windowPosTickCount;
        /// <summary>
        /// Non-null only while a save is pending; StartWindowMovedTimer creates it and
        /// OnWindowMovedTimerChanged disposes and clears it once changes have settled.
        /// </summary>
        private Timer _windowMoveTimer;
        private Timer _shutdownTimer;
        /// <summary>
        /// Last values written to settings, compared with the live values so the timer writes only
        /// what differs; they start at 0.
        /// </summary>
        private double _savedWindowHeight;
        private double _savedWindowWidth;
        private double _savedWindowTop;
        private double _savedWindowLeft;
        private readonly string _appName;
        private string _windowTitle;
        private string _sessionModeName;
        /// <summary>
        /// Backing list for the systray menu, kept in descending priority order by
        /// SortContextMenuItems.
        /// </summary>
        private readonly List<IContextMenuItem> _systrayContextMenuItems;
        private readonly IContextMenuItem _clearPresenceContextMenuIem;
        private readonly IContextMenuItem _activityButtonContextMenuItem;
        private readonly IContextMenuItem _quitContextMenuItem;
        private readonly IContextMenuItem _signOutContextMenuItem;
        private readonly IContextMenuItem _settingsContextMenuItem;
        private readonly IContextMenuItem _reportErrorContextMenuItem;
        private SettingsWindow _settingsWindow;
        private IUser _currentUser;
        /// <summary>
        /// Keyed by the IUser instance, so lookups depend on how IUser defines equality;
        /// FindWindowForUserObjectId scans it by ObjectId.
        /// </summary>
        private readonly IDictionary<IUser, DetailsWindow> _userDetailWindows = new Dictionary<IUser, DetailsWindow>();
        /// <summary>
        /// Group windows keyed by group id and message windows keyed by the message view model's
        /// ObjectId; entries are removed by the windows' Closing handlers.
        /// </summary>
        private readonly IDictionary<string, Window> _groupDetailWindows = new Dictionary<string, Window>();
        private readonly IDictionary<string, Window> _messageDetailWindows = new Dictionary<string, Window>();

        #endregion variables

        #region public interface

        /// <summary>
        /// Order matters here: the log writers come before RestoreSavedWindowPosition, which logs
        /// through them, and the commands and SystrayMenuModel come before the menu items that use
        /// them.
        /// </summary>
        public ShellViewModel(IEventAggregator eventAggregator, IUnityContainer container)
        {
            // Both dependencies are required; a null one throws before any subscription is made.
            _eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));
            _container = container ?? throw new ArgumentNullException(nameof(container));

            // Used by FormatWindowTitle as the title whenever no user information is available.
            _appName = LanbeNoPlatformSettings.GetInstance().ApplicationName;
            _log = Platform.Current.GetLogWriter("UI")["ShellViewModel"];
            _logSettings = Platform.Current.GetLogWriter("Settings");

            _sizeToContent = SizeToContent.Manual;

            AppIcon = GetWindowIcon();

            // The display combination identifier is used as a suffix in every saved geometry
            // setting name, so each monitor layout keeps its own size and position.
            DisplayInfoCollection displays = NativeMethods.GetDisplays();

            string displayInformationText = displays.GetDisplayCombinationIdentifier();

            TaskBarModel = new TaskbarModel(container);
            SystrayMenuModel = new SystrayMenuModel(container);

            _systrayContextMenuItems = new List<IContextMenuItem>();

            // Gives the single-instance application object the aggregator when the configured
            // application is of that type; otherwise nothing is passed.
            if (Platform.Current.Settings.Application is SingleInstanceApplication singleInstanceApplication)
                singleInstanceApplication.EventAggregator = eventAggregator;

            // Subscribing with ThreadOption.UIThread runs every handler on the UI thread, and
            // keepSubscriberReferenceAlive true makes the aggregator hold a strong reference, so
            // these tokens must be disposed for this instance to be released.
            _logOnSubscriptionToken = eventAggregator.GetEvent<LoggedOnEvent>().Subscribe(OnLogOnStateChanged, ThreadOption.UIThread, true);
            _activateApplicationToken = eventAggregator.GetEvent<ActivateApplicationEvent>().Subscribe(OnActivateApplicationEvent, ThreadOption.UIThread, true);
            _moduleInitializedEventToken = eventAggregator.GetEvent<ModuleInitializedEvent>().Subscribe(OnModuleInitializedEvent, ThreadOption.UIThread, true);
            _sessionModeChangedEventToken = eventAggregator.GetEvent<SessionModeChangedEvent>().Subscribe(OnSessionModeChanged, ThreadOption.UIThread, true);
            _recordingStatusEventToken = eventAggregator.GetEvent<RecordingStateChangedEvent>().Subscribe(OnRecordingStateChanged, ThreadOption.UIThread, true);

            // The quit and settings commands can always execute, sign-out follows the client
            // service's logon state, and the log upload command always returns true.
            QuitCommand = new DelegateCommand<object>(QuitExecuted, CanExecuteQuit);
            SignOutCommand = new DelegateCommand<object>(SignOutExecuted, CanExecuteSignOut);
            SettingsCommand = new DelegateCommand<object>(SettingsExecuted, CanExecuteSettings);
            UploadLogCommand = new DelegateCommand<object>(OnUploadLogCommand, OnCanUploadLogCommand);
            ActivateShellCommand = new DelegateCommand(OnActivateShell);
            FocusSearchFilterCommand = new DelegateCommand(OnFocusSearchFilter);

            // Starts as Normal and visible; OnWindowClosing later hides the window rather than
            // closing it.
            _windowState = WindowState.Normal;
            _currentWindowVisible = true;

            // SizeToContent is still Manual here, so this also reads the saved height and sets the
            // min and max heights; ConfigureDefaultWindowHeight then replaces _windowHeight with
            // the same setting after applying its defaults.
            RestoreSavedWindowPosition(displayInformationText, displays);

            // Height and width defaults are applied after the position is restored; both read the
            // same display-specific keys.
            ConfigureDefaultWindowHeight(displayInformationText);
            ConfigureWindowWidth(displayInformationText);

            // At construction _windowHandle is still IntPtr.Zero, so this returns at once; the
            // real maximum is computed when WindowHandle is later assigned.
            CalculateMaxWindowHeight();   // Based on selected display.

            // The snapshot starts with every value at 0, so the first screen property notification
            // always changes it and triggers a position check.
            _screenParameters = new ScreenParamaters();
            _screenParameters.PropertyChanged += ReevaluateWindowPositions;

            // A static event, so the handler keeps this instance reachable until Dispose removes
            // it.
            SystemParameters.StaticPropertyChanged += SystemParameters_StaticPropertyChanged;

            _quitContextMenuItem = new ContextMenuItem("quit"
                , Resources.QuitAppCommand
                , IconResources.context_menu_quit_16
                , QuitCommand
                , null, -100, true);

            _signOutContextMenuItem = new ContextMenuItem("signout"
                , SignOutText
                , IconResources.context_menu_logout_16
                , SignOutCommand
                , null, -10, true);

            _settingsContextMenuItem = new ContextMenuItem("settings"
                , Resources.Settings
                , IconResources.context_menu_settings_16
                , SettingsCommand
                , null, 50, true);

            _reportErrorContextMenuItem = new ContextMenuItem("reportError"
                , Resources.ReportErrorContextMenu
                , IconResources.context_menu_feedback_16
                , UploadLogCommand
                , null, 5, true);

            // Its enabled state starts from HasPresenceSet and is kept in step by
            // SystrayMenuModelOnHasPresenceSetChanged.
            _clearPresenceContextMenuIem = new ContextMenuItem("clearpresence"
                , Resources.MenuItemClearPresence
                , IconResources.context_menu_clearpresence_16
                , new SystrayClearPresenceCommand(SystrayMenuModel)
                , null, 501, SystrayMenuModel.HasPresenceSet);

            // A parent entry with no command; UpdateActivityButtonContextMenuItems fills its
            // children and enables it only when buttons exist.
            _activityButtonContextMenuItem = new ContextMenuItem("activitybuttons"
                , Resources.HeaderTitleActivityButtons
                , IconResources.context_menu_hotkey_16
                , null
                , null, 500, false);

            // Items are added in any order because SortContextMenuItems reorders them afterwards.
            _systrayContextMenuItems.Add(_quitContextMenuItem);
            _systrayContextMenuItems.Add(_signOutContextMenuItem);
            _systrayContextMenuItems.Add(_settingsContextMenuItem);
            _systrayContextMenuItems.Add(_reportErrorContextMenuItem);
            _systrayContextMenuItems.Add(_clearPresenceContextMenuIem);
            _systrayContextMenuItems.Add(_activityButtonContextMenuItem);

            // Runs before the ActivityButtonsChanged subscription below, so the initial buttons
            // are loaded here and later changes arrive through the handler.
            UpdateActivityButtonContextMenuItems(SystrayMenuModel.ActivityButtons);

            SortContextMenuItems();

            SystrayMenuModel.ActivityButtonsChanged += SystrayMenuModelOnActivityButtonsChanged;
            SystrayMenuModel.HasPresenceSetChanged += SystrayMenuModelOnHasPresenceSetChanged;

            // _currentUser is still null at this point, so the title produced is always the
            // application name.
            _windowTitle = FormatWindowTitle();

            // Reads Hotkeys/DisablePreviewHotkeys; when the value is missing, false is written
            // back to the configuration and used.
            DisablePreviewHotkeys = GetSetting<bool>(Platform.Current.GetLogWriter("UI"), "Hotkeys", "DisablePreviewHotkeys", false);
        }

        /// <summary>
        /// Orders the systray items so a higher Priority comes first; for example, items with
        /// priorities 50 and 5 end up with 50 ahead of 5.
        /// </summary>
        private void SortContextMenuItems()
        {
            int Comparer(IContextMenuItem x, IContextMenuItem y)
            {
                // Null entries sort before all non-null entries, and two nulls compare as equal.
                if (x == null && y == null) return 0;
                if (x == null && y != null) return -1;
                if (x != null && y == null) return 1;

                if (x.Priority > y.Priority) return -1;
                if (x.Priority == y.Priority) return 0;
                return 1;
            }

            // List.Sort is not stable, so items with equal priority may change their relative
            // order.
            _systrayContextMenuItems.Sort(Comparer);
        }

        /// <summary>
        /// Returns false only when a client service resolves and is not LoggedOn; a null service,
        /// or an exception logged below, leaves the command enabled.
        /// </summary>
        private bool CanExecuteSignOut(object obj)
        {
            var canExecute = true;
            try
            {
                var clientService = _container.Resolve<IClientService>();
                if (clientService != null)
                {
                    canExecute = clientService.LogonState == LogonState.LoggedOn;
                }
            }
            catch (Exception ex)
            {
                _log.Error("Error when checking if we can execute signout", ex);
            }
            return canExecute;
        }

        private void SignOutExecuted(object obj)
        {
            SignOut();
        }

        /// <summary>
        /// Resolves the service on every call instead of using the cached field; failures are
        /// logged and not rethrown, so the command never throws.
        /// </summary>
        private void SignOut()
        {
            try
            {
                IClientService clientService = _container.Resolve<IClientService>();
                clientService?.LogOff();
            }
            catch (Exception ex)
            {
                _log.Error("Unable to signout current user", ex);
            }
        }

        public ImageSource AppIcon { get; }

        public ImageSource TrayIconSource
        {
            get => _trayIconSource;
            set
            {
                // Reference equality means assigning an equal but distinct image still raises a
                // change notification.
                if (!ReferenceEquals(_trayIconSource, value))
                {
                    _trayIconSource = value;
                    OnPropertyChanged(nameof(TrayIconSource));
                }
            }
        }

        public Icon TrayIcon
        {
            get => _trayIcon;
            set
            {
                if (!ReferenceEquals(_trayIcon, value))
                {
                    _trayIcon = value;
                    OnPropertyChanged(nameof(TrayIcon));

                    // Converts the icon's handle into a WPF bitmap so a binding can use it, which
                    // also raises the TrayIconSource notification.
                    TrayIconSource = Imaging.CreateBitmapSourceFromHIcon(_trayIcon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                }
            }
        }

        public DelegateCommand<object> UploadLogCommand { get; }

        public DelegateCommand<object> SignOutCommand { get; }

        public DelegateCommand<object> QuitCommand { get; }

        public DelegateCommand FocusSearchFilterCommand { get; }

        public IntPtr WindowHandle
        {
            get => _windowHandle;
            set
            {
                // Recomputes the maximum height only for a non-zero handle; OnWindowActivated
                // writes _windowHandle directly and so does not go through this setter.
                if (_windowHandle != value)
                {
                    _windowHandle = value;
                    if (value != IntPtr.Zero)
                    {
                        // New window has been assigned.
                        CalculateMaxWindowHeight();
                    }
                }
            }
        }

        /// <summary>
        /// True only when SizeToContent is Manual; it chooses between saving the width and height
        /// or recomputing only the maximum height.
        /// </summary>
        private bool ManuallySizeWindows => (SizeToContent == SizeToContent.Manual);

        /// <summary>
        /// Reads from the named configuration subsection; a missing value is saved as defaultValue
        /// and returned, so the next read finds it. Every read is logged.
        /// </summary>
        public static T GetSetting<T>(LogWriter log, string key, string name, T defaultValue)
        {
            T value;

            if (!Platform.Current.Configuration.GetSubSection(key).TryGetValue(name, out value))
            {
                SaveSetting(log, key, name, defaultValue);
                value = defaultValue;
            }

            log.Info($"GetSetting('{key}', '{name}') returns '{value}'.");
            return value;
        }

        /// <summary>
        /// Does not write anything back; callers here treat a returned 0 as a value that was never
        /// saved.
        /// </summary>
        public static T GetSetting<T>(LogWriter log, string key, string name)
        {
            T value;

            Platform.Current.Configuration.GetSubSection(key).TryGetValue(name, out value);

            log.Info($"GetSetting('{key}', '{name}') returns '{value}'.");
            return value;
        }

        /// <summary>
        /// Stores the value and then starts a write of the whole configuration without waiting for
        /// it; the cast throws if the configuration is not a ConfigurationStorage.
        /// </summary>
        public static void SaveSetting<T>(LogWriter log, string key, string name, T value)
        {
            Platform.Current.Configuration.GetSubSection(key).Set(name, value);
            ((ConfigurationStorage)Platform.Current.Configuration).WriteAsync();

            log.Info($"SaveSetting('{key}', '{name}', '{value}').");
        }

        private static ImageSource GetWindowIcon()
        {
            // Decodes the icon from the application's resource pack URI and returns its first
            // frame, or null when the icon has no frames.
            var iconStream = new IconBitmapDecoder(new Uri("pack://application:,,,/Resources/Icons/wp_appicon.ico", UriKind.RelativeOrAbsolute), BitmapCreateOptions.None, BitmapCacheOption.Default);
            return iconStream.Frames.FirstOrDefault();
        }

        #endregion public interface

        #region Member methods

        private void OnFocusSearchFilter()
        {
            // Logs only when ActivateHotkey returns false; when the service or hotkey service is
            // missing the comparison is false and nothing happens.
            if (GetClientService()?.HotkeyService?.ActivateHotkey(HotkeyAction.FocusSearchFilter) == false)
            {
                if (_log.IsVerboseEnabled)
                    _log.Verbose("OnFocusSearchFilter: Failed to Activate Hotkey");
            }
        }

        /// <summary>
        /// A successful resolve is cached; when IClientService is not registered yet, null is
        /// returned without caching, so a later call tries again.
        /// </summary>
        private IClientService GetClientService() => _clientService ?? (_clientService = (_container.IsRegistered<IClientService>() ? _container.Resolve<IClientService>() : null));

        /// <summary>
        /// When preview hotkeys are disabled by configuration this reports success without touching
        /// the hotkey service; without a hotkey service it returns false.
        /// </summary>
        public bool PreviewHotkeys(bool enable)
        {
            if (DisablePreviewHotkeys)
            {
                return true;
            }

            var success = false;
            var hotkeysSettings = GetClientService()?.HotkeyService;
            if (hotkeysSettings != null)
            {
                if (enable)
                {
                    success = hotkeysSettings.ActivateHotkey(HotkeyAction.PreviewHotkeys);
                    if (!success)
                    {
                        _log.Warn("OnPreviewHotkey : Failed to Activate Hotkey");
                    }
                }
                else
                {
                    success = hotkeysSettings.DeActivateHotkey(HotkeyAction.PreviewHotkeys);
                    if (!success)
                    {
                        _log.Warn("OnPreviewHotkey : Failed to DeActivate Hotkey");
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Forwards the pressed key with the ActivateUiButton action; returns false when no hotkey
        /// service is available.
        /// </summary>
        public bool SelectUiButton(Key key)
        {
            var hotkeysSettings = GetClientService()?.HotkeyService;
            if (hotkeysSettings == null) return false;
            bool success = hotkeysSettings.ActivateHotkey(HotkeyAction.ActivateUiButton, key);
            if (!success)
            {
                _log.Warn("OnPreviewHotkey : Failed to Activate Hotkey");
            }

            return success;
        }

        private bool DisablePreviewHotkeys { get; set; }

        private void OnUploadLogCommand(object obj)
        {
            // Only publishes the feedback event; whatever reacts to it does the upload.
            _eventAggregator.GetEvent<FeedbackEvent>().Publish(EventArgs.Empty);
        }

        private bool OnCanUploadLogCommand(object obj) => true;

        /// <summary>
        /// Shows the window first, then restores and activates it in a later dispatcher pass.
        /// </summary>
        private void OnActivateShell()
        {
            if (_log.IsVerboseEnabled)
                _log.Verbose("OnActivateShell()");

            CurrentWindowVisible = true;

            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (_log.IsVerboseEnabled)
                {
                    _log.Verbose("OnActivateShell() : Activating main window");
                }

                CurrentWindowState = WindowState.Normal;

                Window window = Application.Current.MainWindow;
                if (window != null)
                {
                    // Removing before adding keeps one handler of each kind even when the shell is
                    // activated many times; removing a handler that was never added does nothing.
                    window.Activated -= MainWindow_Activated;
                    window.Deactivated -= MainWindow_Deactivated;

                    window.Activated += MainWindow_Activated;
                    window.Deactivated += MainWindow_Deactivated;

                    window.Activate();
                }
            }));
        }

        private void MainWindow_Activated(object sender, EventArgs e)
        {
            // Activation changes of the main window are forwarded to other modules as
            // ShellActivatedEvent.
            _eventAggregator.GetEvent<ShellActivatedEvent>().Publish(new ShellActivatedEventArgs {IsActivated = true});
        }

        private void MainWindow_Deactivated(object sender, EventArgs e)
        {
            _eventAggregator.GetEvent<ShellActivatedEvent>().Publish(new ShellActivatedEventArgs {IsActivated = false});
        }

        private bool CanExecuteQuit(object obj)
        {
            return true;
        }

        /// <summary>
        /// A one-shot 2.5 s timer, kept in a field, calls Environment.Exit(-1) if the process has not
        /// ended by then. The client service is disposed before Application.Shutdown is requested.
        /// </summary>
        private void QuitExecuted(object obj)
        {
            // Quit does not go through SignOut; it disposes the client service directly below.
            _log.Info("Initiating application shutdown as requested by user");

            // Terminate application after 2.5 seconds if the application does not close on it's own.
            _shutdownTimer = new Timer(OnShutdownTimerElapsed, null, 2500, 0);
            // Uses Resolve rather than the cached service; the null-conditional only covers a null
            // result, not a failed resolve.
            _container.Resolve<IClientService>()?.Dispose();
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Runs on a thread-pool thread, so it can end the process even while the UI thread is
        /// blocked.
        /// </summary>
        private void OnShutdownTimerElapsed(object state) => Environment.Exit(-1);

        private bool CanExecuteSettings(object obj)
        {
            return true;
        }

        private void SettingsExecuted(object obj)
        {
            ShowSettings();
        }

        public string SessionModeName
        {
            get => _sessionModeName;
            set
            {
                // Compares with the invariant culture, and a change also rebuilds WindowTitle.
                if (!string.Equals(_sessionModeName, value, StringComparison.InvariantCulture))
                {
                    _sessionModeName = value;
                    OnPropertyChanged(nameof(SessionModeName));
                    WindowTitle = FormatWindowTitle();
                }
            }
        }

        /// <summary>
        /// Gets or sets the min height.
        /// </summary>
        public double MinWindowHeight
        {
            get => _minWindowHeight;
            set
            {
                // 0 and NaN are ignored, so a binding cannot clear an existing minimum with them.
                if (value == _minWindowHeight || value == 0 || double.IsNaN(value))
                    return;

                _minWindowHeight = value;
                OnPropertyChanged(nameof(MinWindowHeight));
            }
        }

        /// <summary>
        /// Gets or sets the max height.
        /// </summary>
        public double MaxWindowHeight
        {
            get => _maxWindowHeight;
            set
            {
                // Like the minimum, 0 and NaN are ignored; CalculateMaxWindowHeight feeds this
                // with values of at least 400.
                if (value == _maxWindowHeight || value == 0 || double.IsNaN(value))
                    return;

                _maxWindowHeight = value;
                OnPropertyChanged(nameof(MaxWindowHeight));
            }
        }

        /// <summary>
        /// Gets or sets the width of the window.
        /// </summary>
        public double WindowWidth
        {
            get => _windowWidth;
            set
            {
                // Skips only when the value equals both the current and the saved width; example:
                // current 530, saved 0, binding sets 530 again, so the timestamp updates and 530
                // is later saved.
                if (value == 0 || double.IsNaN(value) || (_windowWidth == value && value == _savedWindowWidth))
                    return;

                _windowWidth = value;

                OnPropertyChanged(nameof(WindowWidth));

                // Delayed storing of window size
                _windowWidthTickCount = NativeMethods.GetTickCount();
                StartWindowMovedTimer();
            }
        }

        /// <summary>
        /// Gets or sets the height of the window.
        /// </summary>
        public double WindowHeight
        {
            get => _windowHeight;
            set
            {
                // The same rule as the width: an unchanged height that has not been saved yet
                // still restarts the delayed save.
                if (value == 0 || double.IsNaN(value) || (_windowHeight == value && _savedWindowHeight == value))
                    return;

                _windowHeight = value;

                // Delayed storing of window size
                _windowHeightTickCount = NativeMethods.GetTickCount();
                StartWindowMovedTimer();
            }
        }

        /// <summary>
        /// Show the settings view.
        /// </summary>
        public DelegateCommand<object> SettingsCommand { get; }

        /// <summary>
        /// Any change to a value other than Height schedules a switch back to Height 1.2 seconds
        /// later; for example, setting Manual becomes Height after 1200 ms.
        /// </summary>
        public SizeToContent SizeToContent
        {
            get => _sizeToContent;
            set
            {
                if (_sizeToContent != value)
                {
                    _sizeToContent = value;
                    OnPropertyChanged(nameof(SizeToContent));

                    if (_sizeToContent != SizeToContent.Height)
                    {
                        // Each qualifying change creates its own timer; the tick sets Height,
                        // which re-enters this setter without creating another timer, and then
                        // stops.
                        var timer = new DispatcherTimer();
                        timer.Interval = new TimeSpan(0, 0, 0, 1, 200);
                        timer.Tick += (sender, args) =>
                        {
                            SizeToContent = SizeToContent.Height;
                            timer.Stop();
                        };

                        timer.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the window top position.
        /// </summary>
        public double WindowPosTop
        {
            // Position changes only refresh the timestamp and ensure the save timer runs; whether
            // to write is decided later against the saved values.
            get => _windowPosTop;
            set
            {
                if (_windowPosTop != value)
                {
                    _windowPosTop = value;
                    OnPropertyChanged(nameof(WindowPosTop));

                    _windowPosTickCount = NativeMethods.GetTickCount();
                    StartWindowMovedTimer();
                }
            }
        }

        /// <summary>
        /// Gets or sets the window left position.
        /// </summary>
        public double WindowPosLeft
        {
            get => _windowPosLeft;
            set
            {
                // The same debounced save path as the top position; both share
                // _windowPosTickCount.
                if (_windowPosLeft != value)
                {
                    _windowPosLeft = value;
                    OnPropertyChanged(nameof(WindowPosLeft));

                    _windowPosTickCount = NativeMethods.GetTickCount();
                    StartWindowMovedTimer();
                }
            }
        }

        public string SignOutText => Resources.SignOutFromApp;

        public string WindowTitle
        {
            get => _windowTitle;
            private set
            {
                if (_windowTitle != value)
                {
                    _windowTitle = value;
                    OnPropertyChanged(nameof(WindowTitle));
                }
            }
        }

        /// <summary>
        /// Also sets WindowVisibility, mapping false to Hidden rather than Collapsed, so the window
        /// keeps its layout while hidden.
        /// </summary>
        public bool CurrentWindowVisible
        {
            get => _currentWindowVisible;
            set
            {
                if (_currentWindowVisible != value)
                {
                    _currentWindowVisible = value;
                    WindowVisibility = value ? Visibility.Visible : Visibility.Hidden;   // Tell wpf what we want to do.

                    OnPropertyChanged(nameof(CurrentWindowVisible));
                }
            }
        }

        public Visibility WindowVisibility
        {
            get => _windowVisibility;
            set
            {
                if (_windowVisibility != value)
                {
                    _windowVisibility = value;
                    OnPropertyChanged(nameof(WindowVisibility));
                }
            }
        }

        public WindowState CurrentWindowState
        {
            get => _windowState;
            set
            {
                if (_windowState != value)
                {
                    _windowState = value;
                    OnPropertyChanged(nameof(CurrentWindowState));
                }
            }
        }

        public DelegateCommand ActivateShellCommand { get; }

        /// <summary>
        /// Also enables or disables the sign-out menu item so it matches the logon state.
        /// </summary>
        public bool IsLoggedOn
        {
            get => _isLoggedOn;
            set
            {
                if (value != _isLoggedOn)
                {
                    _isLoggedOn = value;
                    OnPropertyChanged(nameof(IsLoggedOn));
                    _signOutContextMenuItem.IsEnabled = _isLoggedOn;
                }
            }
        }

        public bool IsLoggingOn
        {
            get => _isLoggingOn;
            set
            {
                if (_isLoggingOn != value)
                {
                    _isLoggingOn = value;
                    OnPropertyChanged(nameof(IsLoggingOn));
                }
            }
        }

        public ITaskbarModel TaskBarModel { get; }

        public ISystrayMenuModel SystrayMenuModel { get; }

        /// <summary>
        /// True only when the list exists and has at least one item.
        /// </summary>
        public bool HasSystrayContextMenuItems => _systrayContextMenuItems?.Any() == true;

        public IList<IContextMenuItem> SystrayContextMenuItems => _systrayContextMenuItems;

        /// <summary>
        /// This event is raised when a screen resolution (or scale) changes
        /// </summary>
        private void SystemParameters_StaticPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Copies each changed metric into the snapshot, whose setters trigger a position check
            // only if the value really differs; other property names are ignored.
            switch (e.PropertyName)
            {
                case nameof(SystemParameters.PrimaryScreenHeight):
                    _screenParameters.PrimaryScreenHeight = SystemParameters.PrimaryScreenHeight;
                    break;

                case nameof(SystemParameters.PrimaryScreenWidth):
                    _screenParameters.PrimaryScreenWidth = SystemParameters.PrimaryScreenWidth;
                    break;

                case nameof(SystemParameters.VirtualScreenWidth):
                    _screenParameters.VirtualScreenWidth = SystemParameters.VirtualScreenWidth;
                    break;

                case nameof(SystemParameters.VirtualScreenHeight):
                    _screenParameters.VirtualScreenHeight = SystemParameters.VirtualScreenHeight;
                    break;

                case nameof(SystemParameters.VirtualScreenLeft):
                    _screenParameters.VirtualScreenLeft = SystemParameters.VirtualScreenLeft;
                    break;

                case nameof(SystemParameters.VirtualScreenTop):
                    _screenParameters.VirtualScreenTop = SystemParameters.VirtualScreenTop;
                    break;
            }
        }

        /// <summary>
        /// Holds screen metrics and calls a single callback when any of them changes; setting a
        /// value to what it already holds does not raise it.
        /// </summary>
        private sealed class ScreenParamaters
        {
            /// <summary>
            /// A plain delegate field rather than an event, assigned with += in the constructor and
            /// removed in Dispose.
            /// </summary>
            public Action PropertyChanged;

            private double _workAreaTop;
            private double _workAreaLeft;
            private double _workAreaBottom;
            private double _workAreaRight;

            private double _fullPrimaryScreenWidth;
            private double _fullPrimaryScreenHeight;

            private double _primaryScreenWidth;
            private double _primaryScreenHeight;

            private double _virtualScreenWidth;
            private double _virtualScreenHeight;

            private double _virtualScreenLeft;
            private double _virtualScreenTop;

            public double FullPrimaryScreenWidth
            {
                get => _fullPrimaryScreenWidth;
                set
                {
                    if (_fullPrimaryScreenWidth != value)
                    {
                        _fullPrimaryScreenWidth = value;
                        PropertyChanged?.Invoke();
                    }
                }
            }

            public double FullPrimaryScreenHeight
            {
                get => _fullPrimaryScreenHeight;
                set
                {
                    if (_fullPrimaryScreenHeight != value)
                    {
                        _fullPrimaryScreenHeight = value;
                        PropertyChanged?.Invoke();
                    }
                }
            }

            public double PrimaryScreenWidth
            {
                get => _primaryScreenWidth;
                set
                {
                    if (_primaryScreenWidth != value)
                    {
                        _primaryScreenWidth = value;
                        PropertyChanged?.Invoke();
                    }
                }
            }

            public double PrimaryScreenHeight
            {
                get => _primaryScreenHeight;
                set
                {
                    if (_primaryScreenHeight != value)
                    {
                        _primaryScreenHeight = value;
                        PropertyChanged?.Invoke();
                    }
                }
            }

            public double VirtualScreenWidth
            {
                get => _virtualScreenWidth;
                set
                {
                    if (_virtualScreenWidth != value)
                    {
                        _virtualScreenWidth = value;
                        PropertyChanged?.Invoke();
                    }
                }
            }

            public double VirtualScreenHeight
            {
                get => _virtualScreenHeight;
                set
                {
                    if (_virtualScreenHeight != value)
                    {
                        _virtualScreenHeight = value;
                        PropertyChanged?.Invoke();
                    }
                }
            }

            public double VirtualScreenLeft
            {
                get => _virtualScreenLeft;
                set
                {
                    if (_virtualScreenLeft != value)
                    {
                        _virtualScreenLeft = value;
                        PropertyChanged?.Invoke();
                    }
                }
            }

            public double VirtualScreenTop
            {
                get => _virtualScreenTop;
                set
                {
                    if (_virtualScreenTop != value)
                    {
                        _virtualScreenTop = value;
                        PropertyChanged?.Invoke();
                    }
                }
            }

            /// <summary>
            /// Compares all four edges and raises at most one notification; for example, changing
            /// top and bottom together calls PropertyChanged once.
            /// </summary>
            public void SetWorkArea(double top, double left, double bottom, double right)
            {
                var isChanged = false;

                if (_workAreaTop != top)
                {
                    _workAreaTop = top;
                    isChanged = true;
                }

                if (_workAreaLeft != left)
                {
                    _workAreaLeft = left;
                    isChanged = true;
                }

                if (_workAreaBottom != bottom)
                {
                    _workAreaBottom = bottom;
                    isChanged = true;
                }

                if (_workAreaRight != right)
                {
                    _workAreaRight = right;
                    isChanged = true;
                }

                if (isChanged)
                {
                    PropertyChanged?.Invoke();
                }
            }
        }

        private void OnSessionModeChanged(SessionModeEventArgs e)
        {
            // Raises SessionModeName's notification and rebuilds the title when the name differs.
            SessionModeName = e.SessionModeName;
        }

        private void SystrayMenuModelOnHasPresenceSetChanged(object sender, EventArgs emptyEventArgs)
        {
            // Copies the property to a local before checking it for null.
            ISystrayMenuModel systrayMenuModel = SystrayMenuModel;
            if (systrayMenuModel == null)
                return;

            // Keeps the clear-presence item enabled only while a presence is set.
            _clearPresenceContextMenuIem.IsEnabled = systrayMenuModel.HasPresenceSet;
        }

        private void SystrayMenuModelOnActivityButtonsChanged(object sender, EventArgs emptyEventArgs)
        {
            ISystrayMenuModel systrayMenuModel = SystrayMenuModel;
            if (systrayMenuModel == null)
                return;

            // Rebuilds the activity button submenu from the current list each time it changes.
            UpdateActivityButtonContextMenuItems(systrayMenuModel.ActivityButtons);
        }

        /// <summary>
        /// Example: NewState LoggedOn gives IsLoggedOn true and IsLoggingOn false; NewState
        /// LoggedOff gives IsLoggedOn false, IsLoggingOn true, and the logoff cleanup runs.
        /// </summary>
        private void OnLogOnStateChanged(LogonStateEventArgs e)
        {
            if (_log.IsVerboseEnabled)
                _log.Verbose($"OnLogOnStateChanged() : old-state: '{e.OldState}', new-state: '{e.NewState}'");

            IsLoggedOn = e.NewState == LogonState.LoggedOn;
            IsLoggingOn = e.NewState != LogonState.LoggingOff && e.NewState != LogonState.LoggedOn;

            // LoggingOff, LoggedOff and Kicked all trigger the logoff cleanup, which closes the
            // detail windows.
            if (e.NewState == LogonState.LoggingOff || e.NewState == LogonState.LoggedOff || e.NewState == LogonState.Kicked)
            {
                OnLoggedout();
            }
        }

        private void OnActivateApplicationEvent(ActivateApplicationEventArgs e)
        {
            OnActivateShell();
        }

        private void OnSettingsChanged(SettingStoredEventArgs e)
        {
            // Reacts only to MainWindow/AlwaysOnTop, matching names case-insensitively and
            // treating any value other than "true" as false.
            if (string.Equals("MainWindow", e.KeyName, StringComparison.InvariantCultureIgnoreCase)
                && string.Equals("AlwaysOnTop", e.ValueName, StringComparison.InvariantCultureIgnoreCase))
            {
                SetAlwaysOnTop(string.Equals("true", e.Value, StringComparison.InvariantCultureIgnoreCase));
            }
        }

        private void SetAlwaysOnTop(bool enabled)
        {
            // Without a known window the request is only logged and dropped; nothing is applied
            // later.
            if (_window == null)
            {
                _log.Warn($"Unable to SetAlwaysOnTop({enabled}) since no window have been assigned.");
                return;
            }

            _window.Topmost = enabled;

            if (_log.IsVerboseEnabled)
                _log.Verbose(enabled ? "AlwaysOnTop activated" : "AlwaysOnTop deactivated");
        }

        private void OnModuleInitializedEvent(ModuleInitializedEvent e)
        {
            // Reacts only when the services module reports that it is initialized; a null event
            // compares as not equal and is ignored.
            if (string.Equals("ServicesModule", e?.ModuleName, StringComparison.InvariantCultureIgnoreCase))
            {
                // The taskbar and systray models are initialized only now, because they depend on
                // services registered by that module.
                TaskBarModel.Initialize();
                SystrayMenuModel.Initialize();

                // Since we are in the services module loading we should now have a registered and resolvable clientservice
                IClientService clientService = GetClientService();
                if (clientService != null)
                {
                    clientService.PropertyChanged -= UserInformation_PropertyChanged; // Detach previous events.
                    // From here a CurrentUser change on the service reaches LoadNewUser.
                    clientService.PropertyChanged += ClientService_PropertyChanged;   // Connect new events.
                }
            }
        }

        private void ClientService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == null || e == null)
                return;

            // Only CurrentUser changes matter; every other property is ignored.
            if (e.PropertyName == nameof(IClientService.CurrentUser))
            {
                LoadNewUser();
            }
        }

        /// <summary>
        /// Update window title when property changes on current userinformation object.
        /// </summary>
        private void UserInformation_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == null || e == null)
                return;

            // Any property change on the current user rebuilds the title, whichever property it
            // was.
            UpdateWindowTitle();
        }

        /// <summary>
        /// Update window title when event fires on current callprofileservice.
        /// </summary>
        private void CallProfileService_SelectionChanged(object sender, CallProfileSelectionChangedEventArgs e)
        {
            if (sender == null || e == null)
                return;
            UpdateWindowTitle();
        }

        /// <summary>
        /// Runs on a thread-pool thread every 200 ms; while any change is newer than 300 ms it
        /// returns and waits for the next tick.
        /// </summary>
        private void OnWindowMovedTimerChanged(object state)
        {
            if (IsResizing())   // If we are still resizing on a timed event
                return;         // then wait another round before we save.

            // Disposing the timer and clearing the field here means the next size or position
            // change starts a fresh timer.
            using (_windowMoveTimer)
            {
                _windowMoveTimer = null;

                // Minimized or maximized geometry is never saved, but the timer is still disposed,
                // so no retry happens for changes made meanwhile.
                if ((CurrentWindowState == WindowState.Minimized) || (CurrentWindowState == WindowState.Maximized))   // Don't store width or height when minimized or maximized
                    return;

                var isCurrentWindowUpdated = false;

                try
                {
                    if (ManuallySizeWindows)
                    {
                        // This flag compares the width and the next one the height; each must
                        // differ from the saved value and be above 100.
                        var isWindowHeightChanged = (Math.Abs(_windowWidth - _savedWindowWidth) > 0) && (_windowWidth > 100);
                        var isWindowWidthChanged = (Math.Abs(_windowHeight - _savedWindowHeight) > 0) && (_windowHeight > 100);

                        if (isWindowHeightChanged || isWindowWidthChanged)
                        {
                            // The display identifier is read at save time, so geometry is filed
                            // under the monitor layout active now, matching how the constructor
                            // reads it.
                            var windowDisplayInformation = NativeMethods.GetDisplays().GetDisplayCombinationIdentifier();

                            if (isWindowHeightChanged)
                            {
                                // Values are rounded before saving; the saved field keeps the
                                // unrounded value, so a later comparison uses the exact number.
                                SaveSetting(_logSettings, "Shell", "WindowWidth|" + windowDisplayInformation, Math.Round(_windowWidth));
                                _savedWindowWidth = _windowWidth;
                                isCurrentWindowUpdated = true;
                            }

                            if (isWindowWidthChanged)
                            {
                                SaveSetting(_logSettings, "Shell", "WindowHeight|" + windowDisplayInformation, Math.Round(_windowHeight));
                                _savedWindowHeight = _windowHeight;
                                isCurrentWindowUpdated = true;
                            }
                        }
                    }
                    else
                    {   // Calculate max window height based on current screen.
                        // When sizing to content, only the maximum height is recomputed, because
                        // the window may have moved to another monitor.
                        CalculateMaxWindowHeight();
                    }

                    // Position is saved in both sizing modes; any difference at all from the last
                    // saved value counts.
                    var isWindowTopChanged = Math.Abs(_windowPosTop - _savedWindowTop) > 0;
                    var isWindowLeftChanged = Math.Abs(_windowPosLeft - _savedWindowLeft) > 0;

                    if (isWindowTopChanged || isWindowLeftChanged)
                    {
                        var windowDisplayInformation = NativeMethods.GetDisplays().GetDisplayCombinationIdentifier();

                        if (isWindowTopChanged)
                        {
                            SaveSetting(_logSettings, "Shell", "WindowPosTop|" + windowDisplayInformation, Math.Round(_windowPosTop));
                            _savedWindowTop = _windowPosTop;
                            isCurrentWindowUpdated = true;
                        }

                        if (isWindowLeftChanged)
                        {
                            SaveSetting(_logSettings, "Shell", "WindowPosLeft|" + windowDisplayInformation, Math.Round(_windowPosLeft));
                            _savedWindowLeft = _windowPosLeft;
                            isCurrentWindowUpdated = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Saving errors are logged and do not escape the timer callback.
                    _log?.Error("Error when saving current window position", ex);
                }

                if (isCurrentWindowUpdated && _log.IsVerboseEnabled)
                {
                    _log.Verbose($"New window coords saved Left: {_savedWindowLeft}, Top: {_savedWindowTop}, Width: {_savedWindowWidth}, Height: {_savedWindowHeight}");
                }
            }
        }

        /// <summary>
        /// Attach the events on new user object if it has changed.
        /// </summary>
        private void LoadNewUser()
        {
            // Nothing happens when the service still reports the same user instance.
            var previousUser = _currentUser;
            var newUser = _clientService.CurrentUser;

            if (!ReferenceEquals(previousUser, newUser))
            {
                // Handlers are moved from the old user to the new one so title updates follow only
                // the current user; both users' CallProfileService must be non-null.
                if (previousUser != null)
                {
                    previousUser.PropertyChanged -= UserInformation_PropertyChanged;
                    previousUser.CallProfileService.CallProfileSelectionChanged -= CallProfileService_SelectionChanged;
                }

                _currentUser = newUser;
                if (newUser != null)
                {
                    newUser.PropertyChanged += UserInformation_PropertyChanged;
                    newUser.CallProfileService.CallProfileSelectionChanged += CallProfileService_SelectionChanged;
                }
            }
        }

        /// <summary>
        /// Unload current user, make sure to detach the events.
        /// </summary>
        private void UnloadUser()
        {
            // Clears the field before detaching, so FormatWindowTitle afterwards falls back to the
            // application name.
            IUser previousUser = _currentUser;

            _currentUser = null;
            if (previousUser != null)
            {
                previousUser.PropertyChanged -= UserInformation_PropertyChanged;
                previousUser.CallProfileService.CallProfileSelectionChanged -= CallProfileService_SelectionChanged;
            }
        }

        /// <summary>
        /// Regenerate the window title.
        /// </summary>
        private void UpdateWindowTitle()
        {
            WindowTitle = FormatWindowTitle();
        }

        /// <summary>
        /// Format the window title.
        /// </summary>
        private string FormatWindowTitle()
        {
            // Example: title "Agent 7" with selected profile "Office" gives "Agent 7 - Office";
            // with an overridden fixed profile "Night" it gives "Agent 7 - Night*", the asterisk
            // marking the override.
            var windowTitle = new StringBuilder(50);
            IClientService clientService = GetClientService();

            if (clientService != null)
            {
                // The title part comes from the tracked _currentUser, while the profile part comes
                // from the service's CurrentUser.
                IUser localUser = _currentUser;

                if (localUser != null)
                {
                    var identityTitle = localUser.Title;

                    if (!string.IsNullOrWhiteSpace(identityTitle))
                        windowTitle.Append(identityTitle);

                    ICallProfileService callProfileService = clientService.CurrentUser?.CallProfileService;
                    // Profile names are added only when call profiles are allowed; an overridden
                    // fixed profile takes precedence over the selected one.
                    if (callProfileService != null && callProfileService.AllowCallProfiles)
                    {
                        ICallProfile overriddenProfile = callProfileService.OverriddenFixedProfile;
                        if (overriddenProfile != null)
                        {
                            string overriddenProfileName = overriddenProfile.DisplayName;
                            if (!string.IsNullOrWhiteSpace(overriddenProfileName))
                                windowTitle.AppendFormat(" - {0}*", overriddenProfileName);
                        }
                        else
                        {
                            string selectedProfileName = callProfileService.SelectedProfile?.DisplayName;

                            if (!string.IsNullOrWhiteSpace(selectedProfileName))
                                windowTitle.AppendFormat(" - {0}", selectedProfileName);
                        }
                    }
                }
            }

            // An empty title falls back to the application name; a blank user title with a profile
            // set still gives " - Office", which is not empty.
            if (windowTitle.Length == 0)   // If we haven't received any information about ourself
                windowTitle.Append(_appName);
            return windowTitle.ToString();
        }

        private bool IsResizing()
        {
            try
            {
                // Example: a change stored at tick 10000 makes a check at 10100 report resizing
                // (100 < 300) and a check at 10300 report settled.
                ulong ticks = NativeMethods.GetTickCount();
                // The subtraction is unsigned, so a stored tick later than now wraps to a huge
                // value and counts as not resizing.
                var checkWindowPosMoved = (ticks - _windowPosTickCount) < WindowMoveLimit;
                var checkWindowHeight = (ticks - _windowHeightTickCount) < WindowMoveLimit;
                var checkWindowWidth = (ticks - _windowWidthTickCount) < WindowMoveLimit;

                return (checkWindowPosMoved || checkWindowHeight || checkWindowWidth);
            }
            catch (Exception ex)
            {
                _log?.Error("Error when checking if window is resizing", ex);
            }

            return false;
        }

        private void StartWindowMovedTimer()
        {
            // Only one timer exists at a time; it first fires after 200 ms and then every 200 ms
            // until settled.
            if (_windowMoveTimer == null)
            {
                _windowMoveTimer = new Timer(OnWindowMovedTimerChanged, null, 200, 200);
            }
        }

        private void ReevaluateWindowPositions()
        {
            // Checks the current top-left corner against every display and resets it to (0,0) if
            // it lies on none.
            MakeWindowVisibleOnAnyDisplay(WindowPosLeft, WindowPosTop, NativeMethods.GetDisplays());
        }

        private bool IsVisibleOnScreen(double x, double y, DisplayInfo display)
        {
            // Convert.ToInt32 rounds to the nearest integer, with midpoints going to even, so 10.5
            // becomes 10 and 11.5 becomes 12.
            return IsVisibleOnScreen(Convert.ToInt32(x), Convert.ToInt32(y), display);
        }

        private bool IsVisibleOnScreen(int x, int y, DisplayInfo display)
        {
            // Only the window's top-left point is tested, and the work area edges count as inside.
            if (x < display.WorkArea.left || x > display.WorkArea.right)
                return false;

            if (y < display.WorkArea.top || y > display.WorkArea.bottom)
                return false;
            return true;
        }

        /// <summary>
        /// Stops at the first display that contains the point; with an empty collection the
        /// position resets to (0,0).
        /// </summary>
        private void MakeWindowVisibleOnAnyDisplay(double windowPosLeft, double windowPosTop, DisplayInfoCollection displays)
        {
            var isVisibleOnAnyDisplay = false;

            foreach (DisplayInfo display in displays)
            {
                isVisibleOnAnyDisplay = IsVisibleOnScreen(windowPosLeft, windowPosTop, display);

                if (isVisibleOnAnyDisplay)
                    break;
            }

            if (isVisibleOnAnyDisplay)
            {
                // Writes the backing fields directly, so no change notification is raised and no
                // save timer starts.
                _windowPosTop = windowPosTop;
                _windowPosLeft = windowPosLeft;
            }
            else
            {
                if (_log.IsVerboseEnabled)
                    _log.Verbose($"Window coords left {windowPosLeft}, top {windowPosTop}, doesnt seem to fit on screen. Defaulting to (0,0)");
                _windowPosTop = 0;
                _windowPosLeft = 0;
            }
        }

        private void RestoreSavedWindowPosition(string displayCombinationIdentifier, DisplayInfoCollection displays)
        {
            double windowPosTop;
            // Each setting is read on its own; a failing read falls back to 0, which also means
            // that coordinate was never saved.
            try
            {
                windowPosTop = GetSetting<double>(_logSettings, "Shell", "WindowPosTop|" + displayCombinationIdentifier);
            }
            catch (Exception ex)
            {
                _log.Error("Exception while trying to retreive application setting 'WindowPosTop', value set to 0", ex);
                windowPosTop = 0;
            }

            double windowPosLeft;
            try
            {
                windowPosLeft = GetSetting<double>(_logSettings, "Shell", "WindowPosLeft|" + displayCombinationIdentifier);
            }
            catch (Exception ex)
            {
                _log.Error("Exception while trying to retreive application setting 'WindowPosLeft', value set to 0", ex);
                windowPosLeft = 0;
            }

            // Only in manual sizing mode are the saved height and the height limits applied; the
            // minimum is 450 and the maximum is unbounded until a window handle is known.
            if (ManuallySizeWindows)
            {
                try
                {
                    var windowHeight = GetSetting<double>(_logSettings, "Shell", "WindowHeight|" + displayCombinationIdentifier);
                    _windowHeight = windowHeight;
                }
                catch (Exception ex)
                {
                    _log.Error("Exception while trying to retreive application setting 'WindowHeight', value set to 300", ex);
                }

                _minWindowHeight = 450;
                _maxWindowHeight = double.PositiveInfinity;
            }

            // The restored point is validated against the current displays before it is kept.
            MakeWindowVisibleOnAnyDisplay(windowPosLeft, windowPosTop, displays);
        }

        private void ConfigureWindowWidth(string displayCombinationIdentifier)
        {
            // Reads without a default, so a missing setting arrives as 0.
            var windowWidth = GetSetting<double>(_logSettings, "Shell", "WindowWidth|" + displayCombinationIdentifier);

            // Example: 0 or 80 becomes 530, while 640 stays 640; negative values also fall under
            // 100 and become 530.
            if (windowWidth == 0)
            {   // New setting, happens only first time we start WPME
                _windowWidth = 530;
            }
            else if (windowWidth < 100)
            {
                _windowWidth = 530;
            }
            else
            {
                _windowWidth = windowWidth;
            }
        }

        private void ConfigureDefaultWindowHeight(string displayCombinationIdentifier)
        {
            // Example: 0 (never saved) becomes 720, 80 becomes 560, and 900 stays 900.
            var windowHeight = GetSetting<double>(_logSettings, "Shell", "WindowHeight|" + displayCombinationIdentifier);

            if (windowHeight == 0)
            {   // New setting, happens only first time we start WPME
                _windowHeight = 720;
            }
            else if (windowHeight < 100)
            {
                _windowHeight = 560;
            }
            else
            {
                _windowHeight = windowHeight;
            }
        }

        private void UpdateActivityButtonContextMenuItems(IList<IActivityButton> activityButtons, bool ignoreOnPropertyChanged = false)
        {
            // A null list counts as empty.
            var hasAnyActivityButtons = activityButtons?.Any() == true;

            // The submenu is cleared and rebuilt on every call, so removed buttons disappear.
            _activityButtonContextMenuItem.ClearChildren(null);

            if (hasAnyActivityButtons)
            {
                foreach (var activityButton in activityButtons)
                {
                    // Child ids combine a fixed prefix with the button's ObjectId; each child runs
                    // that button through SystrayActivityButtonCommand.
                    IContextMenuItem menuItem = new ContextMenuItem("activitybutton" + activityButton.ObjectId
                        , activityButton.Title
                        , null
                        , new SystrayActivityButtonCommand(activityButton)
                        , null, -1, true);

                    // ignoreOnPropertyChanged is passed through unchanged to AddChild.
                    _activityButtonContextMenuItem.AddChild(null, menuItem, ignoreOnPropertyChanged);
                }
            }

            // The parent is disabled whenever there are no buttons.
            _activityButtonContextMenuItem.IsEnabled = hasAnyActivityButtons;
        }

        private void CalculateMaxWindowHeight()
        {
            // Without a window handle the monitor cannot be found, so the current maximum stays as
            // it is.
            if (_windowHandle == IntPtr.Zero)
                return;

            DisplayInfo displayInfo = NativeMethods.GetCurrentMonitor(_windowHandle);

            if (displayInfo != null)
            {
                // The maximum is never below 400: AllowedHeight 350 gives 400, and 1040 gives
                // 1040.
                MaxWindowHeight = displayInfo.AllowedHeight < 400 ? 400 : displayInfo.AllowedHeight;
            }
        }

        /// <summary>
        /// The setting is read on every access, so a change takes effect at the next activation or
        /// deactivation.
        /// </summary>
        private bool ShowAlwaysOnTop => LanbeNoSettings.GetSetting<bool>("MainWindow", "AlwaysOnTop", false);

        public void OnWindowActivated(object sender, EventArgs e)
        {
            // Any sender that is not a Window clears the stored window.
            _window = sender as Window;
            // While the window is minimized, neither the handle nor Topmost is updated.
            if ((_window != null) && (_windowState != WindowState.Minimized))
            {
                _windowHandle = new WindowInteropHelper(_window).Handle;

                // Only turns Topmost on; turning the setting off is handled by SetAlwaysOnTop.
                if (ShowAlwaysOnTop && !_window.Topmost)
                {
                    _window.Topmost = true;
                }
            }
        }

        public void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing is always cancelled and the window hidden instead; application exit goes
            // through QuitExecuted.
            if (e == null) return;
            e.Cancel = true;
            CurrentWindowVisible = false;   // Special case for main view, since we want to hide it in systray rather than close it
        }

        public void OnWindowDeactivated(object sender, EventArgs e)
        {
            // Handle AlwaysOnTop setting
            if (sender == null)
                return;

            // A PlatformUninitializedException from reading the setting is swallowed, so
            // deactivation never throws it.
            try
            {
                // With always-on-top enabled, a non-minimized window that has lost Topmost gets it
                // back and is activated again.
                if (ShowAlwaysOnTop)
                {
                    var window = sender as Window;
                    if ((window != null) && (_windowState != WindowState.Minimized) && !window.Topmost)
                    {
                        window.Topmost = true;
                        window.Activate();
                    }
                }
            }
            catch (PlatformUninitializedException) { }
        }

        public void ShowSettings()
        {
            try
            {
                IClientService clientService = GetClientService();

                // Only one settings window exists at a time; if one is already open nothing
                // happens, and without a client service none is created.
                if (_settingsWindow == null && clientService != null)
                {
                    var settingsViewModel = new SettingsWindowViewModel(clientService);

                    _settingsWindow = new SettingsWindow(settingsViewModel);

                    Window mainWindow = Application.Current.MainWindow;
                    if (mainWindow != null)
                    {
                        _settingsWindow.Owner = mainWindow;
                    }

                    // The Closing handler clears _settingsWindow so the next call can create a new
                    // window.
                    _settingsWindow.Closing += SettingsWindow_Closing;

                    _settingsWindow?.Show();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and then rethrown to the caller.
                _log.Error("Failed to display settings dialog", ex);
                throw;
            }
        }

        private void SettingsWindow_Closing(object sender, CancelEventArgs e)
        {
            // Copies the field before clearing it, then detaches the handler from that window.
            SettingsWindow window = _settingsWindow;

            _settingsWindow = null;
            if (window != null)
            {
                window.Closing -= SettingsWindow_Closing;
            }
        }

        /// <summary>
        /// Windows opened here are added to _userDetailWindows under the loaded user, so
        /// FindWindowForUserObjectId returns them, and logging off closes them.
        /// </summary>
        public async Task ShowUserDetailsWindowAsync(string userObjectId)
        {
            try
            {
                // An existing window for this object id is only restored from minimized, not
                // activated.
                DetailsWindow window = FindWindowForUserObjectId(userObjectId);

                if (window == null)
                {
                    var viewModel = new DetailsWindowViewModel();

                    window = new DetailsWindow(viewModel);

                    Window owner = Application.Current.MainWindow;

                    // The window is registered only after loading, and only if a user was found; a
                    // window whose user stays null is shown but not tracked.
                    await viewModel.LoadUserAsync(userObjectId);

                    if (viewModel.CurrentUser != null)
                        _userDetailWindows[viewModel.CurrentUser] = window;

                    window.Closing += UserDetailsWindow_Closing;
                    window.Show();
                }
                else
                {
                    if (window.WindowState == WindowState.Minimized)
                        window.WindowState = WindowState.Normal;
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failed to display user details window", ex);
                throw;
            }
        }

        private DetailsWindow FindWindowForUserObjectId(string userObjectId)
        {
            // A linear scan by ObjectId; when nothing matches, FirstOrDefault gives a default pair
            // whose Value is null.
            return _userDetailWindows.FirstOrDefault((i => i.Key.ObjectId == userObjectId)).Value;
        }

        public void ShowUserDetailsWindow(IUser userToLoad)
        {
            try
            {
                // Lookup uses the IUser instance as key, unlike the async variant, which matches
                // by object id.
                if (!_userDetailWindows.TryGetValue(userToLoad, out DetailsWindow window))
                {
                    var viewModel = new DetailsWindowViewModel();

                    window = new DetailsWindow(viewModel);

                    // The entry is added before any loading, so a second call finds this window.
                    _userDetailWindows[userToLoad] = window;

                    Window owner = Application.Current.MainWindow;
                    // The window is loaded and shown only when the application has a main window.
                    if (owner != null)
                    {
                        window.Closing += UserDetailsWindow_Closing;

                        viewModel.LoadUser(userToLoad);
                        window.Show();
                    }
                    else
                    {
                        if (window.WindowState == WindowState.Minimized)
                            window.WindowState = WindowState.Normal;
                    }
                }
                else
                {
                    // An open window is restored and brought to the front.
                    if (window.WindowState == WindowState.Minimized)
                        window.WindowState = WindowState.Normal;
                    window.Activate();
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failed to display user details window", ex);
                throw;
            }
        }

        private void UserDetailsWindow_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                // A sender that is not a DetailsWindow makes this cast throw, which the catch
                // below logs.
                var viewWindow = (DetailsWindow)sender;

                if (viewWindow != null)
                {
                    viewWindow.Closing -= UserDetailsWindow_Closing;
                }

                var viewModel = viewWindow.ViewModel;

                IUser user = viewModel.CurrentUser;

                if (user != null)
                {
                    // Removes the entry under the view model's current user; a miss is only
                    // logged.
                    if (!_userDetailWindows.Remove(user))
                    {
                        _log.Warn("Unable to find an active details window for user: '" + user.ObjectId + "'");
                    }
                }
                else
                {
                    _log.Warn("User was already detached from window when window Closing event was sent out.");
                }
            }
            catch (Exception ex)
            {
                _log.Error("Error when reacting to user details window closing event", ex);
            }
        }

        public void ShowGroupDetailsWindow(string groupId)
        {
            try
            {
                // Blank ids are rejected, and the ArgumentException goes through the catch below,
                // which logs and rethrows it.
                if (string.IsNullOrWhiteSpace(groupId))
                    throw new ArgumentException("specified parameter may not be null or empty", nameof(groupId));

                if (!_groupDetailWindows.TryGetValue(groupId, out Window window))
                {
                    var viewModel = new GroupDetailsWindowViewModel(groupId);
                    var detailsWindow = new GroupDetailsWindow(viewModel);

                    Window owner = Application.Current.MainWindow;
                    // Registered before Load and Show, so a repeated request finds the existing
                    // window.
                    _groupDetailWindows[groupId] = detailsWindow;

                    detailsWindow.Closing += GroupDetailsWindow_Closing;

                    viewModel.Load();
                    detailsWindow.Show();
                }
                else
                {
                    if (window.WindowState == WindowState.Minimized)
                        window.WindowState = WindowState.Normal;
                    window.Activate();
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failed to display settings dialog", ex);
                throw;
            }
        }

        private void GroupDetailsWindow_Closing(object sender, CancelEventArgs e)
        {
            var detailsWindow = sender as GroupDetailsWindow;
            if (detailsWindow != null)
            {
                detailsWindow.Closing -= GroupDetailsWindow_Closing;
            }

            // The entry is removed using the view model's GroupObjectId, which has to match the id
            // used as the dictionary key.
            _groupDetailWindows.Remove(detailsWindow.ViewModel.GroupObjectId);
        }

        public void ShowMessageDetailsWindow(IViewModel messageViewModel)
        {
            try
            {
                // A null view model or a blank ObjectId is rejected; the exception is logged and
                // rethrown by the catch below.
                if (string.IsNullOrWhiteSpace(messageViewModel?.ObjectId))
                    throw new ArgumentException("specified parameter may not be null or empty", nameof(messageViewModel));

                if (!_messageDetailWindows.TryGetValue(messageViewModel.ObjectId, out Window window))
                {
                    var viewModel = new RecordingDetailsWindowViewModel(messageViewModel);
                    var detailsWindow = new RecordingDetailsWindow(viewModel);

                    Window owner = Application.Current.MainWindow;
                    // Keyed by the message's ObjectId, which OnRecordingStateChanged uses to find
                    // the window when the message is removed.
                    _messageDetailWindows[messageViewModel.ObjectId] = detailsWindow;

                    detailsWindow.Closing += MessageDetailsWindow_Closing;

                    viewModel.Load();
                    detailsWindow.Show();
                }
                else
                {
                    if (window.WindowState == WindowState.Minimized)
                        window.WindowState = WindowState.Normal;
                    window.Activate();
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failed to display settings dialog", ex);
                throw;
            }
        }

        private void MessageDetailsWindow_Closing(object sender, CancelEventArgs e)
        {
            var recordingDetailsWindow = sender as RecordingDetailsWindow;
            if (recordingDetailsWindow != null)
            {
                recordingDetailsWindow.Closing -= MessageDetailsWindow_Closing;
            }

            // Removes the entry using the recording view model's ObjectId, which has to match the
            // key used in ShowMessageDetailsWindow.
            _messageDetailWindows.Remove(recordingDetailsWindow.ViewModel.RecordingViewModel.ObjectId);
        }

        private void OnRecordingStateChanged(RecordingStateChangedEvent obj)
        {
            // Only Removed reaches this step; other states leave open windows alone.
            if (obj.Status == MessageStatus.Removed)
            {
                if (_messageDetailWindows.TryGetValue(obj.ObjectId, out Window window))
                {
                    // An entry that is not a RecordingDetailsWindow is left in place.
                    if (!(window is RecordingDetailsWindow recordingDetailWindow))
                        return;

                    // The handler is detached and the entry removed before Close, so the Closing
                    // handler does not try to remove the entry a second time.
                    window.Closing -= MessageDetailsWindow_Closing;

                    _messageDetailWindows.Remove(obj.ObjectId);

                    recordingDetailWindow.Close();
                }
            }
        }

        private void OnLoggedout()
        {
            // Logon events may come from another thread, so the cleanup is marshalled to the UI
            // thread.
            LanbeNoObject.RunOnUiThread(DoLoggedOff);
        }

        private void DoLoggedOff()
        {
            // The user is unloaded first so the rebuilt title falls back to the application name.
            UnloadUser();
            UpdateWindowTitle();              // Since userinformation has been removed.

            try
            {
                // Each collection is copied first because Close raises Closing handlers that
                // remove entries from the same dictionary, which would break enumerating it
                // directly.
                Window[] groupDetailsWindows = _groupDetailWindows.Values.ToArray();
                CloseWindows(groupDetailsWindows);
            }
            catch (Exception ex)
            {
                _log.Error("Error when closing active group details windows", ex);
            }

            // Each window group has its own try block, so a failure in one group does not stop the
            // others from closing.
            try
            {
                DetailsWindow[] detailWindows = _userDetailWindows.Values.ToArray();
                CloseWindows(detailWindows);
            }
            catch (Exception ex)
            {
                _log.Error("Error when closing active user details windows", ex);
            }

            try
            {
                Window[] messageDetailsWindows = _messageDetailWindows.Values.ToArray();
                CloseWindows(messageDetailsWindows);
            }
            catch (Exception ex)
            {
                _log.Error("Error when closing active message detail windows", ex);
            }
        }

        private void CloseWindows(Window[] windowsToClose)
        {
            // A null array is ignored, and so is each null entry.
            if (windowsToClose == null)
                return;

            foreach (Window window in windowsToClose)
            {
                if (window != null)
                {
                    try
                    {
                        // Errors are caught per window, so one failing window does not stop the
                        // rest from closing.
                        window.Close();
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Error when closing window " + window.Title, ex);
                    }
                }
            }
        }

        protected override void Dispose(bool dispose)
        {
            if (_disposed)
                return;

            if (dispose)
            {
                _window = null;

                // The move timer is disposed first so no save callback runs on a half-disposed
                // instance.
                _windowMoveTimer?.Dispose();
                _windowMoveTimer = null;

                TaskBarModel.Dispose();
                // The systray handlers are removed before the model is disposed.
                SystrayMenuModel.ActivityButtonsChanged -= SystrayMenuModelOnActivityButtonsChanged;
                SystrayMenuModel.HasPresenceSetChanged -= SystrayMenuModelOnHasPresenceSetChanged;
                SystrayMenuModel.Dispose();

                _eventAggregator = null;

                // Disposing the tokens ends the strong-reference subscriptions made in the
                // constructor.
                _logOnSubscriptionToken.Dispose();
                _activateApplicationToken.Dispose();
                _moduleInitializedEventToken.Dispose();
                _recordingStatusEventToken.Dispose();
                _sessionModeChangedEventToken.Dispose();

                // Items are copied and the list cleared before disposing them, so bindings no
                // longer see the disposed items.
                IContextMenuItem[] contextMenuItems = _systrayContextMenuItems.ToArray();
                _systrayContextMenuItems.Clear();

                foreach (IContextMenuItem item in contextMenuItems)
                    item.Dispose();

                // The static SystemParameters handler must be removed, or it keeps this instance
                // reachable.
                _screenParameters.PropertyChanged -= ReevaluateWindowPositions;
                SystemParameters.StaticPropertyChanged -= SystemParameters_StaticPropertyChanged;

                // Disposes only the cached service; if GetClientService never resolved it, nothing
                // is disposed here.
                _clientService?.Dispose();
                _clientService = null;
                _container = null;
            }

            base.Dispose(dispose);
            // _disposed takes the value of dispose, so only a call with dispose true marks the
            // instance as disposed.
            _disposed = dispose;
        }

        #endregion Member methods
    }
}
