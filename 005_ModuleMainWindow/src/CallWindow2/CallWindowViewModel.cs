/*
 * Drives a single call window tied to one call id. The constructor restores the window position
 * saved for the current monitor arrangement and creates the child panel view models, each with a
 * back-reference to this one. It then subscribes to new-call, setting-stored and
 * window-positioning events and loads the matching call from the call service. Call-state and
 * member-collection notifications are re-posted to the UI thread, where they update the action
 * buttons, pick the active party member or remove the call. Moving the window starts a polling
 * timer that saves the position once movement has stopped, and Dispose releases subscriptions,
 * child view models and the window.
 */
using Welnolin;
using Welnolin.IO;
using Welnolin.LanbeNo.Softphone;
using Unity;
using ModuleMainWindow;
using Prism.Commands;
using Prism.Events;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Infrastructure.Helpers;

namespace ModuleMainWindow.CallWindow2
{
    using NativeMethods = LanbeNo.Ui.Infrastructure.Helpers.NativeMethods;

    public sealed class CallWindowViewModel : BaseViewModel
    {
        #region Private Fields
        /// <summary>
        /// Named with a per-instance counter suffix, so log lines from several open call windows
        /// can be told apart.
        /// </summary>
        private readonly LogWriter _log;
        /// <summary>
        /// Separate "Settings" log passed to GetSetting and SaveSetting, so configuration reads and
        /// writes for the window position are logged apart from UI events.
        /// </summary>
        private readonly LogWriter _logSettings;
        /// <summary>
        /// Set at the end of Dispose(true). IsAlive, the call-state handler and Dispose itself
        /// check it, so queued UI-thread work and repeated Dispose calls do nothing after disposal.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Assigned either through the Window property or by OnWindowActivated. Every alert and
        /// topmost operation copies it to a local and returns early while it is null.
        /// </summary>
        private CallWindow _window;
        private SubscriptionToken _settingsChangedToken;
        private SubscriptionToken _newCallSubscriptionToken;
        private SubscriptionToken _windowPositionChangedToken;
        private CallViewModel _taskbarActiveCallParty;
        /// <summary>
        /// Created in the constructor and disposed in Dispose, where the field is also set to null.
        /// </summary>
        private TaskAnswerCommand _taskbarAnswerButtonCommand;
        private TaskHangUpCommand _taskbarHangupButtonCommand;
        private ThumbButtonInfo _taskbarAnswerButton;
        private ThumbButtonInfo _taskbarHangupButton;
        /// <summary>
        /// Incremented once in LoadCall when the call is outbound with no local member yet, or when
        /// the local member reports an inbound call.
        /// </summary>
        private int _dialingInboundCounter;
        /// <summary>
        /// Static, so it is shared by all instances. Interlocked.Increment gives each new instance
        /// a distinct number even when windows are created on different threads.
        /// </summary>
        private static int _viewCount;
        /// <summary>
        /// Its PropertyChanged event is wired in the constructor to re-check the stored position
        /// against the current displays.
        /// </summary>
        private readonly ScreenParamaters _screenParameters = new ScreenParamaters();
        private double _maxWindowHeight;
        private double _windowPosTop;
        private double _windowPosLeft;
        /// <summary>
        /// Milliseconds that must pass after the last position change before the window counts as
        /// stopped and its position is saved.
        /// </summary>
        private const int WindowMoveIntervalLimit = 300;
        /// <summary>
        /// Tick count of the most recent position change, stamped by both position setters and read
        /// by IsResizingOrMoving.
        /// </summary>
        private ulong _windowPosTickCount;
        /// <summary>
        /// Non-null only while a save is pending. The timer callback clears it and disposes the
        /// timer, and the next move creates a fresh one.
        /// </summary>
        private Timer _windowMoveTimer;
        /// <summary>
        /// Last coordinates written to configuration. Both start at 0, so the first time the timer
        /// fires with a non-zero coordinate, that coordinate counts as changed and is saved.
        /// </summary>
        private double _savedWindowTop;
        private double _savedWindowLeft;

        #endregion
        /// <summary>
        /// Cleared in Dispose.
        /// </summary>
        public ThumbButtonInfoCollection ThumbButtons { get; } = new ThumbButtonInfoCollection();

        public CallWindowViewModel(string initialCallId)
        {

            // An empty id is rejected with ArgumentNullException just like null, so CallId is
            // never null or empty after construction.
            if(string.IsNullOrEmpty(initialCallId))
            {
                throw new ArgumentNullException(nameof(initialCallId));
            }


            // Assigned before anything else because the call-loading loop and every later event
            // filter compare against it.
            CallId = initialCallId;

            // Interlocked.Increment returns the new value, so the first window gets 1, the second
            // 2, and so on.
            var counter = Interlocked.Increment(ref _viewCount);
            _log = Platform.Current.GetLogWriter("UI")[$"CallWindowVM#{counter}"];
            _logSettings = Platform.Current.GetLogWriter("Settings");
            if (_log.IsVerboseEnabled)
            {
                _log.Verbose("Initializing for callId: '" + initialCallId + "'");
            }
            Show();

            // Decoded once per instance from the application icon resource; may be null if the
            // decoder yields no frames.
            Icon = GetWindowIcon();

            
            
            
            // The display combination identifier becomes part of the setting names, so each
            // monitor arrangement keeps its own saved window position.
            DisplayInfoCollection displays = NativeMethods.GetDisplays();
            string combindedWindowPositionKey = displays.GetDisplayCombinationIdentifier();

            // Restoring writes the backing fields directly instead of the position setters. No
            // change notification is raised, and the save timer is not started for the restored
            // values.
            RestoreSavedWindowPosition(combindedWindowPositionKey, displays);

            // Must run after the restore because the maximum height is derived from the restored
            // top coordinate.
            CalculateMaxWindowHeight();

            _screenParameters.PropertyChanged += ReevaluateWindowPositions;

            _taskbarAnswerButtonCommand = new TaskAnswerCommand();
            _taskbarHangupButtonCommand = new TaskHangUpCommand();

            // Each child view model gets this instance through SetWindowViewModel before any call
            // is loaded, so they can reach the window state when members arrive.
            ActiveCallPartViewModel = new ActiveCallPartViewModel();
            ActiveCallPartViewModel.SetWindowViewModel(this);

            ActionButtonsViewModel = new ActionButtonsViewModel();
            ActionButtonsViewModel.SetWindowViewModel(this);

            TransferViewModel = new CallTransferViewModel();
            TransferViewModel.SetWindowViewModel(this);

            CallsViewModel = new CallsViewModel();
            CallsViewModel.SetWindowViewModel(this);

            DialpadViewModel = new CallDialpadViewModel();
            DialpadViewModel.SetWindowViewModel(this);

            VerifyViewModel = new CallVerifyViewModel();
            VerifyViewModel.SetWindowViewModel(this);

            // Created before the calls are loaded below; LoadCall and the alert update read it.
            Calls = new ObservableCollection<ICall>();

            // _window is still null during construction, so both the alert and the stop branch
            // return without touching a window; only the ringing flag is read.
            UpdateIncomingCallsAlertState();

            // Only IsActiveCallPartyHeld is acted on. The handler is detached in Dispose before
            // CallsViewModel is disposed.
            CallsViewModel.PropertyChanged += OnCallsViewModel_PropertyChanged;

            var eventAggregator = ModuleMainWindowModule.Client.EventAggregator;

            // The final true is Prism's keepSubscriberReferenceAlive, so the aggregator holds
            // strong references to this instance. These tokens must be disposed in Dispose or the
            // view model stays reachable.
            _newCallSubscriptionToken = eventAggregator.GetEvent<NewCallEvent>().Subscribe(OnNewCall, ThreadOption.UIThread, true);
            _settingsChangedToken = eventAggregator.GetEvent<SettingStoredEvent>().Subscribe(OnSettingsChanged, ThreadOption.UIThread, true);

            if (_log.IsVerboseEnabled)
            {
                _log.Verbose("Loading calls");
            }
            var callId = CallId;
            // ToArray takes a snapshot, so calls added to or removed from the service while this
            // loop runs do not affect the enumeration.
            foreach (var call in ModuleMainWindowModule.Client.CurrentUser.CallService.Calls.ToArray())
            {
                if (call == null) continue;

                // Only the call whose id equals CallId, ignoring case, is loaded. LoadCall also
                // refuses a second call once one is present.
                if (callId != null && !string.Equals(callId, call?.CallId, StringComparison.InvariantCultureIgnoreCase)) continue;

                LoadCall(call);
            }

            // Subscribed without the keep-alive flag, so Prism's default weak reference applies to
            // this subscriber. The token is still disposed in Dispose.
            _windowPositionChangedToken = eventAggregator.GetEvent<CallWindowPositioningChangedEvent>().Subscribe(OnCallWindowPositioningChanged, ThreadOption.UIThread);

            if (_log.IsVerboseEnabled)
            {
                _log.Verbose("Initialized()");
            }
        }

        public ActiveCallPartViewModel ActiveCallPartViewModel { get; }

        public CallsViewModel CallsViewModel { get; }

        public ActionButtonsViewModel ActionButtonsViewModel { get; }

        public CallDialpadViewModel DialpadViewModel { get; }

        public CallVerifyViewModel VerifyViewModel { get; }

        public CallTransferViewModel TransferViewModel { get; }

        private BaseViewModel _activeContentViewModel;
        /// <summary>
        /// Holds whichever panel (dialpad, transfer or verify) is shown in the shared content area;
        /// null means none.
        /// </summary>
        public BaseViewModel ActiveContentViewModel
        {
            get
            {
                return _activeContentViewModel;
            }
            set
            {
                var currentViewModel = _activeContentViewModel;
                // Compared by reference, so assigning the already active panel raises no
                // notification and does not touch its visibility.
                if (!ReferenceEquals(currentViewModel, value))
                {
                    if (currentViewModel != null)
                    {
                        // Only the outgoing panel is hidden here. Callers set IsVisible on the
                        // incoming panel themselves before assigning it.
                        currentViewModel.IsVisible = false;
                    }

                    _activeContentViewModel = value;

                    OnPropertyChanged(() => ActiveContentViewModel);
                }
            }
        }

        public void ToggleDialPadVisibility()
        {
            // Decides by the dialpad's own IsVisible flag rather than by which panel is active.
            if (DialpadViewModel.IsVisible == true)
            {
                HideDialpad();
            }
            else
            {
                ShowDialpad();
            }
        }

        public void ShowDialpad()
        {
            // IsVisible is set on every call, but Activated runs only when the dialpad actually
            // becomes the active panel, so repeated calls do not re-activate it.
            DialpadViewModel.IsVisible = true;

            if (!ReferenceEquals(ActiveContentViewModel, DialpadViewModel))
            {
                ActiveContentViewModel = DialpadViewModel;
                DialpadViewModel.Activated();
            }
        }

        public void HideDialpad()
        {
            DialpadViewModel.IsVisible = false;

            // The active content is cleared only when the dialpad owns it, so hiding the dialpad
            // never closes a transfer or verify panel that replaced it.
            if (ReferenceEquals(ActiveContentViewModel, DialpadViewModel))
            {
                ActiveContentViewModel = null;
            }
        }

        /// <summary>
        /// Shows the transfer panel as the active content, or hides it again, as the dialpad.
        /// </summary>
        public void ToggleTransferVisibility()
        {
            // Unlike the dialpad and verify toggles, this one checks whether transfer is the
            // active content, not its IsVisible flag. Clearing the content hides it through the
            // ActiveContentViewModel setter.
            if (ReferenceEquals(ActiveContentViewModel, TransferViewModel))
            {
                ActiveContentViewModel = null;
                return;
            }

            TransferViewModel.IsVisible = true;
            ActiveContentViewModel = TransferViewModel;
            // Runs every time the transfer panel is shown, because the early return above handles
            // the case where it is already active.
            TransferViewModel.Activated();
        }

        public void ToggleVerifyVisibility()
        {
            // Decides by the verify panel's IsVisible flag.
            if (VerifyViewModel.IsVisible)
            {
                HideVerifyCall();
            }
            else
            {
                ShowVerifyCall();
            }
        }


        public void ShowVerifyCall()
        {
            // The member to verify is taken from the active call part when the panel opens. It can
            // be null if no member is active.
            var activeMember = ActiveCallPartViewModel.ActiveCallPartyMember;
            VerifyViewModel.SetPartyMemberToVerify(activeMember);
            VerifyViewModel.IsVisible = true;

            // Activated runs only when the verify panel takes over the content area, not when it
            // was already the active panel.
            if (!ReferenceEquals(ActiveContentViewModel, VerifyViewModel))
            {
                ActiveContentViewModel = VerifyViewModel;
                VerifyViewModel.Activated();
            }
        }


        public void HideVerifyCall()
        {
            // Like HideDialpad, the active content is cleared only when the verify panel owns it.
            VerifyViewModel.IsVisible = false;

            if (ReferenceEquals(ActiveContentViewModel, VerifyViewModel))
            {
                ActiveContentViewModel = null;
            }
        }

        /// <summary>
        /// Scans Calls in order and returns the first non-null remote member whose
        /// ActiveMemberAddress equals address, ignoring case. It returns null when nothing matches.
        /// A null address matches a member whose ActiveMemberAddress is also null, because
        /// string.Equals treats two nulls as equal.
        /// </summary>
        public ICallPartyMember FindMember(string address)
        {
            if (Calls != null)
            {
                foreach (var call in Calls)
                {
                    // The null-conditional skips null entries in Calls, and a null member array is
                    // skipped by the check below.
                    var remoteMembers = call?.GetRemoteMembers();
                    if (remoteMembers != null)
                    {
                        foreach (var member in remoteMembers)
                        {
                            if (member != null && 
                                string.Equals(member.ActiveMemberAddress, address, StringComparison.InvariantCultureIgnoreCase))
                            {
                                return member;
                            }
                        }
                    }
                }
            }

            return null;
        }

        private void OnCallsViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_log.IsVerboseEnabled)
            {
                _log.Verbose("PartiesViewModel_PropertyChanged(): '" + e.PropertyName + "'");
            }
            // Logs on the raising thread, then hands the actual work to the UI thread through
            // RunOnUiThread with a name used for that call.
            LanbeNoObject.RunOnUiThread<object, PropertyChangedEventArgs>(OnCallsViewModel_PropertyChangedEventHandler, sender, e, "OnCallsViewModel_PropertyChanged");
        }

        private void OnCallsViewModel_PropertyChangedEventHandler(object sender, PropertyChangedEventArgs e)
        {
            // Guards the marshalled call against a missing sender or event args.
            if (sender == null || e == null)
            {
                return;
            }

            switch (e.PropertyName)
            {
                // When the held state of the active party changes, the dialpad is closed and the
                // parties view visibility is recomputed. Any other property name is ignored.
                case nameof(CallsViewModel.IsActiveCallPartyHeld):
                    HideDialpad();
                    CallsViewModel.RefreshPartiesViewVisibility();
                    break;
            }
        }

        private void LoadActiveCall()
        {
            _log.Info("LoadActiveCall()");
            // Prefers the call view model CallsViewModel reports as active. Without one, it falls
            // back to the first alerting member, which may be null and then clears the active
            // member in both child view models.
            CallViewModel callViewModel = this.CallsViewModel.GetActiveCall();
            if (callViewModel != null)
            {
                SetActiveCall(callViewModel);
            }
            else
            {
                // alerting
                var memberViewModel = this.CallsViewModel.GetFirstAlertingCallPartyMember();
                SetActiveCallMember(memberViewModel);
            }
        }

        private void OnSettingsChanged(SettingStoredEventArgs e)
        {
            // Only the CallWindow/AlwaysOnTop setting is handled; every other stored setting
            // returns here.
            if (string.Equals("CallWindow", e.KeyName, StringComparison.InvariantCultureIgnoreCase) == false)
                return;


            if (string.Equals("AlwaysOnTop", e.ValueName, StringComparison.InvariantCultureIgnoreCase) == false)
                return;


            var window = _window;
            if (window != null)
            {
                // Any value other than "true", ignoring case, turns Topmost off. That includes
                // null and values such as "1".
                window.Topmost = "true".Equals(e.Value, StringComparison.InvariantCultureIgnoreCase);
            }
        }

        private void OnCallWindowPositioningChanged(WindowPositioningChangedEventArgs e)
        {
            // Only reset events are handled. They go through the position setters, so change
            // notification fires, the save timer starts and (0,0) is persisted if it differs from
            // the last saved position.
            if (e.IsReset)
            {
                WindowPosLeft = 0;
                WindowPosTop = 0;
                // A reset also makes the window visible again.
                IsVisible = true;
            }
        }

        /// <summary>
        /// Handler for the callStateChanged-event for any of the calls in this container
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnCallStateChanged(object sender, CallStateChangedEventArgs e)
        {
            // Drops events without sender or args before they are queued for the UI thread.
            if (sender == null || e == null)
            {
                return;
            }

            if (_log.IsVerboseEnabled)
            {
                _log.Verbose($"CallOnCallStateChanged() : new-callState: '{e.NewCallState}'");
            }

            // The call-state event may be raised off the UI thread, so the work is re-posted to
            // the UI thread together with the original sender and args.
            LanbeNoObject.RunOnUiThread<object, CallStateChangedEventArgs>(OnCallStateChangedHandler, sender, e, nameof(OnCallStateChanged));
        }

        private void OnCallStateChangedHandler(object sender, CallStateChangedEventArgs e)
        {
            ICall sourceCall = e?.Call;
            // _disposed is checked here because the work was queued and may run after Dispose has
            // already detached everything.
            if (sourceCall == null || _disposed)
                return;
            
            // Events for a different call id are logged and ignored, so only this window's call
            // drives its state.
            if (CallId != null && !string.Equals(CallId, sourceCall?.CallId, StringComparison.CurrentCultureIgnoreCase))
            {
                if (_log.IsVerboseEnabled)
                {
                    _log.Verbose($"CallOnCallStateChangedHandler() new-state='{e.NewCallState}', for another callId {sourceCall.CallId}");
                }
                return;
            }

            if (_log.IsVerboseEnabled)
            {
                _log.Verbose($"CallOnCallStateChangedHandler() new-state='{e.NewCallState}' for partyMember: {e.PartyMember?.ObjectId}");
            }
            // When the local part starts disconnecting, only the speakerphone button is disabled
            // and processing stops. A disconnecting event for a remote member falls through to the
            // checks below.
            if (e.IsDisconnecting)
            {
                if (e.PartyMember?.IsLocalPart == true)
                {
                    if (_log.IsVerboseEnabled)
                    {
                        _log.Verbose("localPart is disconnecting, disabling speakerPhoneButton state..");
                    }
                    ActionButtonsViewModel.SpeakerphoneButtonViewModel.IsEnabled = false;
                    return;
                }
            }
            // The call is removed only when the local part reaches Disconnected. A remote member's
            // Disconnected state takes no action in this method.
            if (e.NewCallState == SPCallState.Disconnected)
            {
                if (e.PartyMember?.IsLocalPart == true)
                {
                    if (_log.IsVerboseEnabled)
                    {
                        _log.Verbose("localPart have disconnected, removing call..");
                    }
                    RemoveCall(sourceCall);
                    return;
                }
            }

            // The parked indicator is shown only when the member in the event is one of this
            // call's remote members, matched by ObjectId ignoring case.
            if (e.NewCallState == SPCallState.Parked || e.NewCallState == SPCallState.Held)
            {
                var remoteMembers = sourceCall.GetRemoteMembers();
                if (_log.IsVerboseEnabled)
                {
                    _log.Verbose($"New callstate is Parked or Held, updating actionbuttons ShowParked state, checking {remoteMembers.Length} remote members");
                }
                foreach (var currentMember in remoteMembers)
                {
                    if (string.Equals(currentMember.ObjectId, e.PartyMember?.ObjectId, StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (_log.IsVerboseEnabled)
                        {
                            _log.Verbose("Active call held!");
                        }
                        ActionButtonsViewModel.ShowParked();
                        return;
                    }
                }
            }
            else if (e.NewCallState == SPCallState.Connected)
            {
                // On Connected, the unparked indicator is shown for a matching remote member.
                // LoadActiveCall then runs whether or not a member matched, so the active member
                // is re-selected after every connect.
                var remoteMembers = sourceCall.GetRemoteMembers();
                if (_log.IsVerboseEnabled)
                {
                    _log.Verbose($"New callstate is Connected, updating actionbuttons ShowParked state, checking {remoteMembers.Length} remote members");
                }
                foreach (var currentMember in remoteMembers)
                {
                    if (string.Equals(currentMember.ObjectId, e.PartyMember?.ObjectId, StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (_log.IsVerboseEnabled)
                        {
                            _log.Verbose("Active call connected!");
                        }
                        ActionButtonsViewModel.ShowUnparked();
                        break;
                    }
                }

                LoadActiveCall();
            }
        }

        private void OnNewCall(ILanbeNoCallEventArgs e)
        {
            if (_log.IsVerboseEnabled)
            {
                _log.Verbose("OnNewCall");
            }
            var call = e?.Call;
            // New-call events for other call ids are ignored. A matching one is loaded, and
            // LoadCall still refuses it if a call is already present.
            if (call != null && string.Equals(call?.CallId, CallId, StringComparison.InvariantCultureIgnoreCase))
            {
                LoadCall(call);
            }
        }

        /// <summary>
        /// Should only be called ONCE
        /// </summary>
        /// <param name="call"></param>
        private void LoadCall(ICall call)
        {
            // Null is rejected with an exception here, unlike the event handlers, which silently
            // ignore null input.
            if (call == null)
            {
                throw new ArgumentNullException(nameof(call));
            }
            if (_log.IsVerboseEnabled)
            {
                _log.Verbose("Loading call [" + call.CallId + "] into call window");
            }
            // Enforces one call per window: once Calls holds any call, further loads only log a
            // warning.
            if (Calls.Any() == true)
            {
                _log.Warn("We have already loaded a call in this container");
                return;
            }

            if (Contains(call))
            {
                _log.Warn("Call: " + call.CallId + " has already been loaded");
                return;
            }

            // The counter rises for an outbound call with no local member yet, or for a call whose
            // local member reports inbound.
            if ((call.LocalMember == null && call.InitialDirection == SPCallDirection.Outbound) ||
                (call.LocalMember != null && call.LocalMember.IsInboundCall))
            {
                _dialingInboundCounter++;
            }
            // Removing the handler before adding it keeps a single subscription even if the same
            // call object was attached before.
            call.CallStateChanged -= OnCallStateChanged;
            call.CallStateChanged += OnCallStateChanged;
            Calls.Add(call);

            // The call is added to Calls before its members are loaded, so the IsVisible check at
            // the end of LoadMembers finds it.
            LoadMembers(call, call.GetRemoteMembers());
        }

        /// <summary>
        /// Becomes true the first time LoadMembers receives a non-empty member array. From then on,
        /// member-collection events are ignored.
        /// </summary>
        private bool _membersReceived;
        private void LoadMembers(ICall call, ICallPartyMember[] remoteMembers)
        {
            // The array must not be null, since Any() is called on it directly.
            if (remoteMembers.Any())
            {
                _membersReceived = true;

                CallViewModel firstCallViewModel = null;
                CallViewModel callViewModel = null;

                if (call != null)
                {
                    // Members are now known, so the one-shot member-collection listener is no
                    // longer needed for this call.
                    call.MemberCollectionChanged -= Call_MemberCollectionChanged;
                }

                if (_log.IsVerboseEnabled)
                {
                    _log.Verbose($"LoadMembers() : finding active call among: {remoteMembers.Length} members");
                }

                foreach (var member in remoteMembers)
                {
                    // The local participant never gets a call view model; only remote members are
                    // shown.
                    if (member.IsLocalPart)
                    {
                        continue;
                    }

                    var existingCall = CallsViewModel.FindViewModelFor(member);

                    if (existingCall != null)
                    {
                        // If any remote member already has a view model, this returns from the
                        // whole method. The active-call selection, media stop, visibility and
                        // alert update below are then skipped for this pass.
                        return;
                    }
                    var currentCall = new CallViewModel(member, this);
                    CallsViewModel.AddCallViewModel(currentCall);

                    if (firstCallViewModel == null)
                    {
                        firstCallViewModel = currentCall;
                    }

                    // Later matches overwrite earlier ones, so the last member with an active
                    // remote party wins. Example: members A (alerting), B (active), C (active)
                    // select C; if none were active, A would be used as the first view model.
                    if (currentCall.GetActiveRemotePartyMember() != null)
                    {
                        callViewModel = currentCall;
                    }
                }

                if (callViewModel != null)
                {
                    // there is an active call among the remoteMembers
                    SetActiveCall(callViewModel);
                }
                else if (firstCallViewModel != null)
                {
                    // there isnt any active call among the remoteMembers
                    SetActiveCall(firstCallViewModel);
                }
            }
            else
            {
                if (_log.IsVerboseEnabled)
                {
                    _log.Verbose("LoadCall() : Did not have any remote members yet for callId: " + call.CallId);
                }
                // No remote members yet, so the method waits for the first member to be added to
                // the call. Removing the handler before adding it avoids a double subscription.
                call.MemberCollectionChanged -= Call_MemberCollectionChanged;
                call.MemberCollectionChanged += Call_MemberCollectionChanged;
            }
            // Stops any playing media (the service may be absent) once a call is loaded.
            ModuleMainWindowModule.Client.MediaplayerService?.Stop();

            // True whenever LoadCall has added this call, which is every path that reaches this
            // method from LoadCall.
            IsVisible = Calls.Contains(call);
            UpdateIncomingCallsAlertState();
        }

        private void Call_MemberCollectionChanged(object sender, CollectionChangedEventArgs<ICallPartyMember> e)
        {
            // Marshals member-collection changes to the UI thread, as is done for call-state
            // changes.
            LanbeNoObject.RunOnUiThread<object, CollectionChangedEventArgs<ICallPartyMember>>(HandleCall_MemberCollectionChanged, sender, e, nameof(Call_MemberCollectionChanged));
        }

        private void HandleCall_MemberCollectionChanged(
            object sender,
            CollectionChangedEventArgs<ICallPartyMember> e)
        {
            if (sender == null || e == null)
            {
                return;
            }

            // Once members have been loaded by any path, late member notifications are ignored.
            if (_membersReceived)
            {
                return;
            }

            // The call is taken from the changed item, not from the sender.
            var call = e.Item?.Call;
            if (call != null)
            {
                // The handler is detached before the action is checked, so the first event with a
                // non-null call ends listening even if it is not an Add.
                call.MemberCollectionChanged -= Call_MemberCollectionChanged;
            }

            if (e.Action == Operation.Add)
            {
                // e.Item is not null here, because the Operation.Add path only comes after the
                // call was read from it.
                LoadMembers(call, new[] { e.Item });
            }
        }

        private bool Contains(ICall call)
        {
            // Compares with Equals over a snapshot of Calls, so the collection can change without
            // breaking the loop.
            foreach (var existingCall in Calls.ToArray())
            {
                if (existingCall.Equals(call))
                {
                    if (_log.IsVerboseEnabled)
                    {
                        _log.Verbose("CallExists() : true");
                    }
                    return true;
                }
            }

            if (_log.IsVerboseEnabled)
            {
                _log.Verbose("CallExists() : false");
            }
            return false;
        }

        /// <summary>
        /// Sets the Call as active..
        /// Will unhold the member with the call if its held..
        /// </summary>
        /// <param name="callViewModel"></param>
        private void SetActiveCall(CallViewModel callViewModel)
        {
            if (callViewModel == null)
            {
                // A null view model is rejected; callers pass either the active view model or the
                // first one created.
                throw new ArgumentNullException(nameof(callViewModel));
            }
            _log.Info("SetActiveCall() : " + callViewModel.ObjectId);

            // Uses the member that is active, or alerting if none is active, from the chosen call
            // view model.
            var memberViewModel = callViewModel.GetActiveOrAlertingRemotePartyMember();
            SetActiveCallMember(memberViewModel);
        }

        private void SetActiveCallMember(CallMemberViewModel memberViewModel)
        {
            _log.Info("SetActiveCallMember() : " + (memberViewModel == null ? "null" : memberViewModel.ObjectId));
            // The same member, possibly null, is pushed to both the active-call part and the
            // action buttons, so they always show the same party; null clears both.
            ActiveCallPartViewModel.ActiveCallPartyMember = memberViewModel;
            ActionButtonsViewModel.ActiveCallPartyMember = memberViewModel;
        }

        internal void UpdateCurrentCall()
        {
            CallMemberViewModel activeCall = null;
            // Walks CallsViewModel.Calls in order and stops at the first call with an active or
            // alerting remote member. If none has one, null is passed on and the active member is
            // cleared.
            foreach (var call in CallsViewModel.Calls)
            {
                activeCall = call.GetActiveOrAlertingRemotePartyMember();
                if (activeCall != null)
                {
                    break;
                }
            }
            SetActiveCallMember(activeCall);
        }

        private static ImageSource GetWindowIcon()
        {
            // Loads the icon from the application's pack resource and uses its first frame, or
            // null if the decoder returns no frames.
            return
                new IconBitmapDecoder(
                    new Uri("pack://application:,,,/Resources/Icons/wp_appicon.ico", UriKind.RelativeOrAbsolute),
                    BitmapCreateOptions.None, BitmapCacheOption.Default).Frames.FirstOrDefault();
        }

        #region Properties

        public ImageSource Icon { get; }

        public string Name { get; set; }

        public string Address { get; set; }

        public string CallId { get; }

        public CallWindow Window
        {
            get
            {
                return _window;
            }
            set
            {
                // When the window is detached, any flashing on the old window is stopped first,
                // because the field is overwritten next.
                if (value == null)
                {
                    _window?.StopFlashCallWindow();
                }

                _window = value;
                // Recomputes the alert so a newly attached window starts flashing when ringing
                // members exist.
                UpdateIncomingCallsAlertState();
            }
        }

        public double WindowPosTop
        {
            get { return _windowPosTop; }
            set
            {
                // Only a real change raises notification. It also recomputes the maximum height
                // from the new top, stamps the move time and ensures the save timer is running.
                if (_windowPosTop != value)
                {
                    _windowPosTop = value;
                    OnPropertyChanged(() => WindowPosTop);
                    CalculateMaxWindowHeight();
                    _windowPosTickCount = NativeMethods.GetTickCount();
                    StartWindowMovedTimer();
                }
            }
        }

        public double WindowPosLeft
        {
            get { return _windowPosLeft; }
            set
            {
                // Same as WindowPosTop, except that the left coordinate does not affect the
                // maximum height.
                if (_windowPosLeft != value)
                {
                    _windowPosLeft = value;
                    OnPropertyChanged(() => WindowPosLeft);
                    _windowPosTickCount = NativeMethods.GetTickCount();
                    StartWindowMovedTimer();
                }
            }
        }

        public double MaxWindowHeight
        {
            get { return _maxWindowHeight; }
            set
            {
                // NaN never equals anything, so assigning NaN always stores the value and raises
                // notification.
                if (value != _maxWindowHeight || double.IsNaN(value))
                {
                    _maxWindowHeight = value;
                    OnPropertyChanged(() => MaxWindowHeight);
                }
            }
        }

        public string Title
        {
            get
            {
                // A space is prepended to the resource title text.
                return " " + LanbeNo.Ui.Infrastructure.Properties.Resources.ActiveCallsWindowTitle;
            }
        }

        public ObservableCollection<ICall> Calls { get; }

        public bool IsAlive
        {
            get
            {
                // A disposed instance always reports not alive.
                if (_disposed)
                {
                    return false;
                }

                // The call is looked up with exact, case-sensitive equality on CallId, unlike the
                // case-insensitive checks elsewhere. Without a match, IsAlive is false.
                ICall currentCall = Calls.FirstOrDefault(e => e.CallId == CallId);
                if (currentCall != null)
                {
                    var local = currentCall.LocalMember;
                    // A missing local member counts as alive. Example: local member in Connected
                    // gives true, in Disconnected gives false.
                    return local == null ||
                           local.CallState != SPCallState.Disconnected;
                }

                return false;
            }
        }

        #endregion Properties
        #region WindowEvents


        public void OnWindowActivated(object sender, EventArgs e)
        {
            // The window reference is replaced by whatever window was activated. It becomes null
            // when the sender is not a CallWindow.
            _window = sender as CallWindow;
            if (_window != null)
            {
                // The topmost flag is re-read from settings on each activation.
                _window.Topmost = ShowAlwaysOnTop;
            }
        }

        public void OnWindowDeactivated(object sender, EventArgs e)
        {
            if (sender == null)
                return;

            // With always-on-top enabled, losing activation re-asserts Topmost and activates the
            // window again, pulling focus back to it.
            if (ShowAlwaysOnTop)
            {
                var window = sender as Window;
                if (window != null)
                {
                    window.Topmost = true;
                    window.Activate();
                }
            }
        }
        #endregion
        private bool ShowAlwaysOnTop =>
            LanbeNoSettings.GetSetting("CallWindow", "AlwaysOnTop", false);

        private void UpdateIncomingCallsAlertState()
        {
            // A missing current user or call service gives null, which is treated like false and
            // stops the alert.
            bool? hasRingingCallPartyMembers = ModuleMainWindowModule.Client.CurrentUser?.CallService?.HasRingingCallPartyMembers;
            if (hasRingingCallPartyMembers == true)
            {
                AlertIncomingCalls();
            }
            else
            {
                StopIncomingCallsAlert();
            }
        }

        private void AlertIncomingCalls()
        {
            CallWindow window = _window;
            // Without an attached window there is nothing to flash.
            if (window == null)
                return;

            if (_log.IsVerboseEnabled)
            {
                _log.Verbose("ExecuteAlertingStateLogic() -> Start flashing call window");
            }

            window.StartFlashCallWindow();
        }

        private void StopIncomingCallsAlert()
        {
            CallWindow window = _window;
            if (window == null)
                return;

            if (_log.IsVerboseEnabled)
            {
                _log.Verbose("ExecuteAlertingStateLogic() -> Stop flashing call window");
            }

            window.StopFlashCallWindow();

            if (ShowAlwaysOnTop)
            {
                // After flashing stops, the always-on-top state is applied again when the setting
                // is on.
                window.ActivateAlwaysOnTop();
            }
        }

        private void RemoveCall(ICall callToRemove)
        {
            if (_log.IsVerboseEnabled)
            {
                _log.Verbose("RemoveCall() : CallId '" + callToRemove?.CallId + "'");
            }

            // A null call becomes an empty id, which the overload rejects as whitespace.
            RemoveCall(callToRemove?.CallId ?? "");
        }

        private void RemoveCall(string callIdToRemove)
        {
            if (string.IsNullOrWhiteSpace(callIdToRemove))
            {
                if (_log.IsVerboseEnabled)
                {
                    _log.Verbose("Ignoring RemoveCall() because callId was empty");
                }
                return;
            }
            if (_log.IsVerboseEnabled)
            {
                _log.Verbose("RemoveCall(" + callIdToRemove + ")");
            }
            ICall callToRemove = null;
            // Takes the first call whose id matches ignoring case, from a snapshot of Calls.
            foreach (var call in Calls.ToArray())
            {
                if (string.Equals(call.CallId, callIdToRemove, StringComparison.InvariantCultureIgnoreCase))
                {
                    callToRemove = call;
                    break;
                }
            }

            // Assure that the call still exists before manipulating it.
            if (callToRemove == null)
            {
                if (_log.IsVerboseEnabled)
                {
                    _log.Verbose("Did NOT find any stored call with callId '" + callIdToRemove + "'.");
                }
            }
            else
            {
                if (_log.IsVerboseEnabled)
                {
                    _log.Verbose("Found stored call to remove with callId '" + callIdToRemove + "'.");
                }

                if (_log.IsDebugEnabled)
                {
                    _log.Debug("Unregistering callStateChanged event listener");
                }
                // The state handler is detached before the call leaves Calls, so the removed call
                // no longer drives this window.
                callToRemove.CallStateChanged -= OnCallStateChanged;
                Calls.Remove(callToRemove);
            }

            // Calls never holds null, since LoadCall rejects it. IsVisible therefore becomes false
            // here both after a removal and when no call matched.
            IsVisible = Calls.Contains(callToRemove);

            if (_log.IsVerboseEnabled)
            {
                _log.Verbose(string.Format("Setting IsVisible to '{0}'.", IsVisible));
            }
        }

        private ThumbButtonInfo CreateTaskbarButton(ImageSource imageSource, string description, ICommand command)
        {
            if (_log.IsVerboseEnabled)
            {
                _log.Verbose("CreateTaskbarButton(" + description + ")");
            }

            // The button starts enabled and interactive, and DismissWhenClicked closes the taskbar
            // thumbnail preview when the button is used.
            return new ThumbButtonInfo
            {
                Command = command,
                CommandParameter = null,
                Description = description,
                ImageSource = imageSource,
                IsEnabled = true,
                IsInteractive = true,
                DismissWhenClicked = true,
                IsBackgroundVisible = true
            };
        }


        private void ReevaluateWindowPositions()
        {
            if (_log.IsVerboseEnabled)
            {
                _log.Verbose("Reevaluating window position");
            }
            // Re-checks the current coordinates against the displays as they are now. The result
            // is written to the backing fields, so no property change is raised.
            MakeWindowVisibleOnAnyDisplay(WindowPosLeft, WindowPosTop, NativeMethods.GetDisplays());
        }

        private void RestoreSavedWindowPosition(string displayCombinationIdentifier, DisplayInfoCollection displays)
        {
            double top;
            double left;

            try
            {
                // The setting name combines the coordinate name and the display combination id,
                // for example "WindowPosTop|" followed by the id. A read failure falls back to 0
                // for that coordinate only.
                top = GetSetting<double>(_logSettings, "CallWindowPosition", "WindowPosTop" + "|" + displayCombinationIdentifier);
            }
            catch (Exception ex)
            {
                _log.Error("Exception while trying to retreive application setting 'WindowPosTop', value set to 0 ", ex);
                top = 0;
            }

            try
            {
                left = GetSetting<double>(_logSettings, "CallWindowPosition", "WindowPosLeft" + "|" + displayCombinationIdentifier);
            }
            catch (Exception ex)
            {
                _log.Error("Exception while trying to retreive application setting 'WindowPosLeft', value set to 0", ex);
                left = 0;
            }

            // The restored values are validated against the current displays before they are
            // stored.
            MakeWindowVisibleOnAnyDisplay(left, top, displays);
        }

        private void MakeWindowVisibleOnAnyDisplay(double windowPosLeft, double windowPosTop, DisplayInfoCollection displays)
        {
            bool windowIsVisible = false;
            // Only the window's top-left point is tested, against each display's work area in
            // turn; the window size is not considered.
            foreach (DisplayInfo display in displays)
            {


                windowIsVisible = IsVisibleOnScreen(windowPosLeft, windowPosTop, display);
                if (windowIsVisible)
                    break;
            }

            // If the point is on no display, including when the display collection is empty, the
            // window is placed at (0,0). Example: with a work area of left 0, right 1920, top 0,
            // bottom 1040, the point (1950, 100) fails on x and falls back to (0,0).
            if (windowIsVisible)
            {
                _windowPosTop = windowPosTop;
                _windowPosLeft = windowPosLeft;
            }
            else
            {
                if (_log.IsVerboseEnabled)
                {
                    _log.Verbose(String.Format("Window coords left {0}, top {1}, doesnt seem to fit on screen. Defaulting to (0,0)", windowPosLeft, windowPosTop));
                }

                _windowPosTop = 0;
                _windowPosLeft = 0;
            }
        }

        private bool IsVisibleOnScreen(double x, double y, DisplayInfo display)
        {
            // Convert.ToInt32 rounds to the nearest integer with ties to even, so 10.5 becomes 10
            // and 11.5 becomes 12. NaN or values beyond the int range throw OverflowException.
            int roundedX = Convert.ToInt32(x);
            int roundedY = Convert.ToInt32(y);
            return IsVisibleOnScreen(roundedX, roundedY, display);
        }
        private bool IsVisibleOnScreen(int x, int y, DisplayInfo display)
        {

            // The bounds are inclusive. A point exactly on the right or bottom edge of the work
            // area still counts as visible.
            if (x < display.WorkArea.left || x > display.WorkArea.right)
            {
                return false;
            }
            if (y < display.WorkArea.top || y > display.WorkArea.bottom)
            {
                return false;
            }
            return true;
        }
        private void CalculateMaxWindowHeight()
        {
            // The height is derived from the primary screen's maximized height minus the top
            // position and a 10-pixel margin, with a floor of 400. Example: 1050 - 200 - 10 = 840;
            // with top at 800 the result would be 240, so 400 is used.
            double height = SystemParameters.MaximizedPrimaryScreenHeight - WindowPosTop - 10;
            MaxWindowHeight = height < 400 ? 400 : height;
        }

        // Start a timer to save the screen position when the window
        // has stopped moving or resizing. The user may be dragging
        // the window around the screen and we don't want to cause
        // disk trashing...
        private void StartWindowMovedTimer()
        {
            if (_windowMoveTimer == null)
            {
                // Only one timer exists at a time. It first fires after 200 ms and then every 200
                // ms on a thread-pool thread until its callback disposes it.
                _windowMoveTimer = new Timer(OnWindowMovedTimerChanged, null, 200, 200);
            }
        }

        private void OnWindowMovedTimerChanged(object state)
        {
            // While moves are still arriving, this tick does nothing and the timer keeps running.
            if (IsResizingOrMoving())
            {
                return;
            }

            // Grab the timer and then dispose it. It will be
            // re-created if needs be next time the layout
            // changes
            Timer timer = _windowMoveTimer;
            // Clearing the field before saving lets the next position change start a new timer.
            _windowMoveTimer = null;

            try
            {
                // Save the current screen position for the
                // current display combination.
                bool positionChanged = Math.Abs(_windowPosTop - _savedWindowTop) > 0;
                // Each coordinate is compared with its last saved value and written separately, so
                // moving only vertically writes only the top setting.
                bool sizeChanged = Math.Abs(_windowPosLeft - _savedWindowLeft) > 0;
                if (positionChanged || sizeChanged)
                {
                    DisplayInfoCollection displays = NativeMethods.GetDisplays();
                    // Positions are saved under the display arrangement current at save time.
                    string combindedWindowPositionKey = displays.GetDisplayCombinationIdentifier();
                    if (positionChanged == true)
                    {
                        // The value is rounded before storing, with ties to even, so 123.6 is
                        // saved as 124.
                        SaveSetting<double>(_logSettings, "CallWindowPosition", "WindowPosTop" + "|" + combindedWindowPositionKey, Math.Round(_windowPosTop));
                        _savedWindowTop = _windowPosTop;
                    }

                    if (sizeChanged == true)
                    {
                        SaveSetting<double>(_logSettings, "CallWindowPosition", "WindowPosLeft" + "|" + combindedWindowPositionKey, Math.Round(_windowPosLeft));
                        _savedWindowLeft = _windowPosLeft;
                    }

                }
            }
            catch (Exception ex)
            {
                // A failed save is logged, and the saved-value fields keep their old values, so
                // the next stop retries.
                _log?.Error("Error when saving current window position to registry", ex);
            }
            finally
            {
                try
                {
                    // Disposed in finally so the polling stops even when saving throws.
                    timer?.Dispose();
                }
                catch (Exception ex)
                {
                    _log?.Error("Error disposing window move timer", ex);
                }
            }
        }

        /// <summary>If the window is in the process of resizing
        /// or moving, do nothing because we want to wait for the
        /// window to stop resizing/moving.</summary>
        private bool IsResizingOrMoving()
        {
            try
            {
                // The window counts as moving when the last change was under 300 ms ago. Example:
                // a last change at tick 10000 gives 250 at tick 10250 (still moving) and 320 at
                // tick 10320 (save now). With 200 ms polling, a save lands within roughly 300 to
                // 500 ms of the last move.
                return (NativeMethods.GetTickCount() - _windowPosTickCount) < WindowMoveIntervalLimit;
            }
            catch (Exception ex)
            {
                _log?.Error("Error when checking if window is resizing", ex);
            }

            // If the tick check throws, the window is treated as stopped, so the save goes ahead.
            return false;
        }

        public static T GetSetting<T>(LogWriter log, string key, string name)
        {
            var section = Platform.Current.Configuration.GetSubSection(key);

            T value;
            // The TryGetValue result is not checked, so the method returns whatever the out
            // parameter holds when the name is missing.
            section.TryGetValue(name, out value);

            if (log.IsVerboseEnabled)
            {
                log.Verbose($"GetSetting('{key}', '{name}') returns '{value}'.");
            }

            return value;
        }

        public static void SaveSetting<T>(LogWriter log, string key, string name, T value)
        {
            var configuration = Platform.Current.Configuration;

            var subSection = configuration.GetSubSection(key);
            // The value is set in the sub-section first; the configuration is then cast to
            // ConfigurationStorage, and the result of WriteAsync is not awaited, so this method
            // returns before the write finishes.
            subSection.Set(name, value);
            ((ConfigurationStorage)configuration).WriteAsync();

            if (log.IsVerboseEnabled)
            {
                log.Verbose($"SaveSetting('{key}', '{name}', '{value}').");
            }
        }


        protected override void Dispose(bool dispose)
        {
            // Repeated calls after a completed Dispose(true) return immediately.
            if (_disposed)
                return;

            if (_log.IsVerboseEnabled)
            {
                _log.Verbose("Disposing...");
            }

            if (dispose)
            {
                // Disposing the Prism tokens removes the subscriptions, including the strongly
                // held ones that would otherwise keep this instance alive.
                _newCallSubscriptionToken?.Dispose();
                _newCallSubscriptionToken = null;
                _windowPositionChangedToken?.Dispose();
                _windowPositionChangedToken = null;
                _settingsChangedToken?.Dispose();
                _settingsChangedToken = null;

                // Calls is copied and cleared before the state handlers are detached, so no queued
                // handler still finds the call in the collection.
                var calls = Calls.ToArray();
                Calls.Clear();

                foreach (var call in calls)
                {
                    call.CallStateChanged -= OnCallStateChanged;
                }

                IsVisible = false;

                // The timer is swapped out before it is disposed. A position change still waiting
                // to be saved is dropped, and an already disposed timer is ignored.
                var timer = _windowMoveTimer;
                _windowMoveTimer = null;
                if (timer != null)
                {
                    try
                    {
                        timer.Dispose();
                    }
                    catch (ObjectDisposedException) { }
                }

                _taskbarAnswerButtonCommand?.Dispose();
                _taskbarAnswerButtonCommand = null;
                _taskbarHangupButtonCommand?.Dispose();
                _taskbarHangupButtonCommand = null;
                // Clearing the thumbnail buttons and dropping the button fields detaches the
                // taskbar buttons from the disposed commands.
                ThumbButtons?.Clear();
                _taskbarAnswerButton = null;
                _taskbarHangupButton = null;

                ActiveCallPartViewModel.Dispose();
                DialpadViewModel.Dispose();
                VerifyViewModel.Dispose();
                ActionButtonsViewModel.Dispose();
                TransferViewModel.Dispose();
                // The PropertyChanged handler is removed before CallsViewModel is disposed, so no
                // change raised during its disposal reaches this instance.
                CallsViewModel.PropertyChanged -= OnCallsViewModel_PropertyChanged;
                CallsViewModel.Dispose();

                // The window is closed last, after every child view model has been disposed.
                _window?.Close();
                _window = null;
            }

            base.Dispose(dispose);
            // The flag takes the argument's value, so Dispose(false) leaves it false and a later
            // Dispose(true) still performs the full cleanup.
            _disposed = dispose;
        }
    }
}
