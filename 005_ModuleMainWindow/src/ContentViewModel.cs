/*
 * Manages the main window's content pages and one window per active call. The constructor builds
 * the page view models and subscribes to the client service's user-change, filter and logon
 * events. Each user change moves the call-service handlers from the old user instance to the new
 * one. New-call, call-ended and calls-cleared notifications run on the UI thread: a call window is
 * created, shown and stored by call ID, or it is taken out of the dictionary, closed and has its
 * view model disposed. ActivePage, NavigateBack and ReactivateFirstNonSearchView share a one-step
 * history, so the search page can be left by going back to the page before it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using Welnolin;
using ModuleMainWindow.CallWindow2;
using ModuleMainWindow.Health;
using Prism.Events;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using _Resources = ModuleMainWindow.Properties.Resources;

namespace ModuleMainWindow
{
    public class ContentViewModel : BaseViewModel, IContentViewModel
    {
        /// <summary>
        /// Maps each call ID to its call window. Entries are added only in the UI-thread new-call
        /// handler, and they are removed before the window is unloaded, so GetWindowForCallId does
        /// not return a window that this class is closing.
        /// </summary>
        private readonly IDictionary<string, CallWindow2.CallWindow> _callWindows = new Dictionary<string, CallWindow2.CallWindow>();
        private bool _disposed;
        private readonly Unity.IUnityContainer _unityContainer;
        private readonly LogWriter _log;
        private readonly LogWriter _callsLog;
        private readonly IClientService _clientService;
        private readonly IContentService _contentService;
        private SubscriptionToken _loggedOnEventToken;
        private readonly ShortcutKey _selectFirstListItemKey;
        private IContentPageViewModel _activePage;
        /// <summary>
        /// Holds the one-step back history used by NavigateBack. Null means there is no history,
        /// and going back then goes to the overview instead.
        /// </summary>
        private IContentPageViewModel _previousPage;
        public ObservableCollection<IContentPageViewModel> Content { get; } = new ObservableCollection<IContentPageViewModel>();

        public ContentViewModel(Unity.IUnityContainer unityContainer, IClientService clientService)
        {
            _unityContainer = unityContainer ?? throw new ArgumentNullException(nameof(unityContainer));
            _clientService = clientService ?? throw new ArgumentNullException(nameof(clientService));
            // The content service must already exist when this view model is built. A null service
            // throws here, before the FilterChanged subscription below is made.
            _contentService = clientService.ContentService ?? throw new InvalidOperationException("contentservice queried before being created");
            _log = Platform.Current.GetLogWriter("ContentService")["ContentVM"];
            _callsLog = Platform.Current.GetLogWriter("Calls")["ContentVM"];

            // Call-service handlers are attached only through this event, whenever a user instance
            // becomes current.
            clientService.CurrentUserInstanceChanged += ClientService_CurrentUserInstanceChanged;

            _contentService.FilterChanged += OnContentFilterChanged;

            // Enter opens an item's context menu, Home selects the first list item and Down
            // selects the next one.
            DisplayItemContextMenuKey = new ShortcutKey(Key.Return);
            _selectFirstListItemKey = new ShortcutKey(Key.Home);
            SelectNextListItemKey = new ShortcutKey(Key.Down);

            var eventAggregator = clientService.EventAggregator;
            // With no event aggregator the token stays null, and Dispose then skips the
            // unsubscribe. The handler runs on the UI thread, and the final true keeps a strong
            // reference, so the subscription lasts until Dispose removes it.
            _loggedOnEventToken = eventAggregator?.GetEvent<LoggedOnEvent>().Subscribe(OnLoggedOnEvent, ThreadOption.UIThread, true);

            BuddiesPage = new BuddyContentPageViewModel(_log);
            GroupsPage = new GroupContentPageViewModel(_log);
            HistoryPage = new HistoryContentPageViewModel(_log);
            PlannedCallsPage = new PlannedCallsContentViewModel();
            VoicemailsPage = new VoicemailContentPageViewModel(_log);
            RecordingsPage = new RecordingContentPageViewModel(_log);
            ContactsPage = new ContactsContentPageViewModel(_log);
            SearchPage = new SearchContentPageViewModel(_log);
            DiversionPage = new DiversionContentViewModel();
            HealthPage = new HealthPageViewModel(_log);

            // Pages lists eight navigable pages. PlannedCallsPage and HealthPage are built but are
            // not in this list.
            Pages = new List<IContentPageViewModel>
            {
                BuddiesPage, GroupsPage, HistoryPage, VoicemailsPage, RecordingsPage, ContactsPage, SearchPage, DiversionPage
            };
        }

        /// <summary>
        /// Detaches the three call-service handlers from the old instance before attaching them to
        /// the new one, so each handler is subscribed to at most one call service. Either instance
        /// may be null, and a null one is skipped.
        /// </summary>
        private void ClientService_CurrentUserInstanceChanged(object sender, UserInstanceChangedEventArgs e)
        {
            {
                if (e.OldInstance != null)
                {
                    e.OldInstance.CallService.NewCall -= OnClientService_NewCall;
                    e.OldInstance.CallService.CallEnded -= OnClientService_CallEnded;
                    e.OldInstance.CallService.CallsCleared -= OnClientService_CallsCleared;
                }

                if (e.NewInstance != null)
                {
                    e.NewInstance.CallService.NewCall += OnClientService_NewCall;
                    e.NewInstance.CallService.CallEnded += OnClientService_CallEnded;
                    e.NewInstance.CallService.CallsCleared += OnClientService_CallsCleared;
                }
            }
        }

        public ShortcutKey SelectFirstListItemKey => _selectFirstListItemKey;

        public ShortcutKey SelectNextListItemKey { get; }

        public ShortcutKey DisplayItemContextMenuKey { get; }

        public IEnumerable<IContentPageViewModel> Pages { get; }

        public BuddyContentPageViewModel BuddiesPage { get; }

        public GroupContentPageViewModel GroupsPage { get; }

        public HistoryContentPageViewModel HistoryPage { get; }

        public PlannedCallsContentViewModel PlannedCallsPage { get; }

        public VoicemailContentPageViewModel VoicemailsPage { get; }

        public RecordingContentPageViewModel RecordingsPage { get; }

        public ContactsContentPageViewModel ContactsPage { get; }

        public SearchContentPageViewModel SearchPage { get; }

        public DiversionContentViewModel DiversionPage { get; set; }

        public HealthPageViewModel HealthPage { get; set; }

        public NavigationViewModel NavigationViewModel { get; set; }

        public IContentPageViewModel ActivePage
        {
            get => _activePage;
            set
            {
                if (_activePage == value)
                {
                    return;
                }

                var oldValue = _activePage;

                // Leaving the search page does not record the search page as history; the new page
                // itself becomes _previousPage. Example: Buddies, then Search, then History leaves
                // _previousPage as History, so a later NavigateBack finds it equal to the active
                // page and does nothing. Buddies, then History leaves it as Buddies.
                if (oldValue == SearchPage)
                {
                    _previousPage = value;
                }
                else
                {
                    _previousPage = oldValue;
                }

                // The old page is deactivated before the field is switched, and the new page is
                // activated after it.
                oldValue?.Deactivated();

                _activePage = value;

                value?.Activated();

                // Notify that ActivePage has changed
                OnPropertyChanged(nameof(ActivePage));
            }
        }

        private void OnLoggedOnEvent(LogonStateEventArgs e)
        {
            // Any state other than LoggedOff hides the open call windows. They stay in the
            // dictionary and are not closed.
            if (e.NewState == LogonState.LoggedOff)
            {
                return;
            }

            if (!_callWindows.Any())
            {
                return;
            }

            // Iterates over a snapshot of the entries, not over the dictionary itself.
            foreach (var kvp in _callWindows.ToArray())
            {
                kvp.Value.Hide();
            }
        }

        private void OnClientService_CallsCleared(object sender, EventArgs e)
        {
            // The handler works with WPF windows, so the work is passed to RunOnUiThread along
            // with this method's name.
            LanbeNoObject.RunOnUiThread(OnClientService_CallsClearedEventHandler, sender, e, MethodInfo.GetCurrentMethod().Name);
        }

        private void OnClientService_CallsClearedEventHandler(object sender, EventArgs e)
        {
            if (_log.IsDebugEnabled)
            {
                _log.Debug("OnClientService_CallsClearedEventHandler()");
            }

            if (_callWindows.Any())
            {
                if (_log.IsDebugEnabled)
                {
                    _log.Debug("OnClientService_CallsClearedEventHandler() : Unloading all callwindows");
                }
                // The dictionary is emptied before any window is unloaded, so code reached while
                // the windows close finds none registered. The copy keeps the windows reachable
                // for unloading.
                var callWindows = new List<CallWindow2.CallWindow>(_callWindows.Values.ToArray()); // Work on a shallow copy of the collection conent
                if (callWindows.Any()) // dont clear if there is nothing to clear        
                {
                    _callWindows.Clear(); // Clear calls - copy is retained
                    foreach (var callWindow in callWindows)
                    {
                        UnloadCallWindow(callWindow);
                    }
                }
            }
            else if (_callsLog.IsVerboseEnabled)
            {
                _callsLog.Verbose("OnClientService_CallsClearedEventHandler() : Unable to find any call container view instances");
            }
        }

        /// <summary>
        /// Attached only while UnloadCallWindow closes a window. It logs whether the close was
        /// cancelled and does not change that.
        /// </summary>
        private void OnCallWindow_Closing(object sender, CancelEventArgs e)
        {
            if (_callsLog.IsVerboseEnabled)
            {
                _callsLog.Verbose($"OnCallWindow_Closing Cancel='{e.Cancel}'");
            }
        }

        private void OnClientService_NewCall(object sender, NewCallEventArgs e)
        {
            var callId = e.NewCall.CallId;

            if (_log.IsDebugEnabled)
            {
                _log.Debug("OnClientService_NewCall() : for call: " + callId);
            }

            // This first duplicate check on the raising thread skips the UI-thread hop when the
            // call already has a window. The handler checks again on the UI thread, because the
            // dictionary may have changed in between.
            if (!_callWindows.ContainsKey(callId))
            {
                LanbeNoObject.RunOnUiThread(OnClientService_NewCallEventHandler, sender, e,
                    MethodInfo.GetCurrentMethod().Name);
            }
            else
            {
                _callsLog.Warn("OnClientService_NewCallEventHandler() : A callwindow already exists for Call " + callId + ".");
            }
        }

        private void OnClientService_NewCallEventHandler(object sender, NewCallEventArgs e)
        {
            var callId = e.NewCall.CallId;

            if (!_callWindows.ContainsKey(callId))
            {
                if (_callsLog.IsVerboseEnabled)
                {
                    _callsLog.Verbose("OnClientService_NewCallEventHandler() : Creating new call window and viewmodel");
                }

                // Each call gets its own view model and window. The window is registered under its
                // call ID before it is shown.
                var newVm = new CallWindowViewModel(callId);
                var newCallWindow = new CallWindow2.CallWindow(_unityContainer, newVm);

                _callWindows.Add(callId, newCallWindow);

                // Shows the window without activating it, so focus stays where it was.
                newCallWindow.ShowActivated = false;
                newCallWindow.Show();
            }
            else
            {
                _callsLog.Warn("OnClientService_NewCallEventHandler() : A windows already exists for Call " + callId + ".");
            }
        }

        private void OnClientService_CallEnded(object sender, CallEndedEventArgs e)
        {
            LanbeNoObject.RunOnUiThread(OnClientService_CallEndedEventHandler, sender, e, MethodInfo.GetCurrentMethod().Name);
        }

        private void OnClientService_CallEndedEventHandler(object sender, CallEndedEventArgs e)
        {
            // Null event args give a null ID, which the empty check below ignores.
            var callId = e?.CallId;

            if (_log.IsVerboseEnabled)
            {
                _log.Verbose("OnClientServiceCallEndedEventHandler(CallId:'" + callId + "')");
            }

            if (string.IsNullOrEmpty(callId))
            {
                return;
            }

            if (!_callWindows.Any())
            {
                if (_log.IsVerboseEnabled)
                {
                    _log.Verbose("Unable to find any registered call containers");
                }

                return;
            }

            // lookup corresponding call window
            if (_callWindows.TryGetValue(callId, out var callWindow))
            {
                // Removed from the dictionary before unloading, as in the calls-cleared path. An
                // ID with no window is only logged.
                _callWindows.Remove(callId);

                UnloadCallWindow(callWindow);
            }
            else
            {
                _log.Info("Unable to find a call window for callId: '" + callId + "'");
            }
        }

        private void OnContentFilterChanged(object sender, TypeFilterChangedEventArgs e)
        {
        }

        public CallWindow2.CallWindow GetWindowForCallId(string callId)
        {
            // Returns null for an unknown ID. A null callId throws from the dictionary lookup.
            return _callWindows.TryGetValue(callId, out var callWindow) ? callWindow : null; // null if not found
        }

        /// <summary>
        /// If a non-search page is active, this only raises the ActivePage change again so bindings
        /// re-read it. If the search page or no page is active, it falls back to NavigateBack.
        /// </summary>
        public void ReactivateFirstNonSearchView()
        {
            if (_activePage != null && _activePage != SearchPage)
            {
                OnPropertyChanged(nameof(ActivePage));
            }
            else
            {
                NavigateBack();
            }
        }

        /// <summary>
        /// Goes back one step by setting the field directly, so Activated and Deactivated are not
        /// called on the pages. Example: _previousPage is Buddies and Search is active, so Buddies
        /// becomes active and the history is cleared. A second call then goes to the overview, if a
        /// NavigationViewModel is set. If the previous page equals the active page, nothing
        /// changes.
        /// </summary>
        public void NavigateBack()
        {
            var previousPage = _previousPage;

            if (previousPage == null)
            {
                NavigationViewModel?.NavigateToOverview();
                return;
            }

            if (previousPage != _activePage)
            {
                _previousPage = null;
                _activePage = previousPage;
                OnPropertyChanged(nameof(ActivePage));
            }
        }

        /// <summary>
        /// Resets both fields without raising a change notification and without calling
        /// Deactivated. The next NavigateBack goes to the overview.
        /// </summary>
        public void ClearPageHistory()
        {
            _previousPage = null;
            _activePage = null;
        }

        /// <summary>
        /// Closes the window with the Closing logger attached for this call only. It then disposes
        /// the view model if DataContext is a CallWindowViewModel, and finally sets DataContext to
        /// null. Callers remove the window from the dictionary first.
        /// </summary>
        private void UnloadCallWindow(CallWindow2.CallWindow callWindow)
        {
            if (_callsLog.IsVerboseEnabled)
            {
                _callsLog.Verbose("UnloadCallWindow() : Closing call window");
            }

            // Close and dispose
            callWindow.Closing += OnCallWindow_Closing;
            callWindow.Close();
            callWindow.Closing -= OnCallWindow_Closing;

            if (_callsLog.IsVerboseEnabled)
            {
                _callsLog.Verbose("UnloadCallWindow() : Clearing call window DataContext");
            }

            // Dispose derived ViewModel
            CallWindow2.CallWindowViewModel ddvm;

            if ((ddvm = callWindow.DataContext as CallWindow2.CallWindowViewModel) != null)
            {
                if (_callsLog.IsVerboseEnabled)
                {
                    _callsLog.Verbose("UnloadCallWindow() : Disposing call window view model");
                }

                ddvm.Dispose();

                if (_callsLog.IsVerboseEnabled)
                {
                    _callsLog.Verbose("UnloadCallWindow() : call window view model disposed");
                }
            }

            callWindow.DataContext = null;
        }

        public void ShowSearchPage()
        {
            ActivePage = SearchPage;
        }

        #region IDisposable Support

        /// <summary>
        /// Detaches from the content service, the current user's call service and the logon event.
        /// It then disposes each call window's view model and empties the dictionary. The windows
        /// themselves are not closed on this path.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                _contentService.FilterChanged -= OnContentFilterChanged;
                
                // Only the current user's call service is detached here. Handlers on an earlier
                // instance were already removed when the user instance changed.
                var callService = _clientService?.CurrentUser?.CallService;
                if (callService != null)
                {
                    callService.NewCall -= OnClientService_NewCall;
                    callService.CallEnded -= OnClientService_CallEnded;
                    callService.CallsCleared -= OnClientService_CallsCleared;
                }

                var eventAggregator = _clientService.EventAggregator;
                if (eventAggregator != null)
                {
                    {
                        // The token is read and the field cleared before unsubscribing, so a
                        // repeated pass skips the unsubscribe.
                        var et = _loggedOnEventToken;
                        _loggedOnEventToken = null;
                        if (et != null)
                        {
                            (eventAggregator.GetEvent<LoggedOnEvent>() as EventBase)?.Unsubscribe(et);
                        }
                    }
                }

                if (_callWindows.Any())
                {
                    foreach (var callWindow in _callWindows.Values.ToArray())
                    {
                        (callWindow.DataContext as CallWindow2.CallWindowViewModel)?.Dispose();
                    }

                    _callWindows.Clear();
                }
            }

            base.Dispose(disposing);
            _disposed = disposing;
        }

        #endregion
    }
}
