/*
 * Tracks one owner's calls and drives them. When the softphone or the call monitor reports a new
 * SPCall, the service wraps it in a Call, adds it to Calls and subscribes to its state changes.
 * Those state changes feed a locked set of alerting member ids, which starts and stops ring tones,
 * and they also keep ActiveCall in step. Outgoing calls go through MakeCall, which cleans the
 * number and sends it to a free softphone line or to the call monitor; hotkeys and second-instance
 * requests also end up in MakeCall. An optional auto-answer timer counts down in 200 ms steps and
 * then answers the active party. OnStopping and Dispose purge and dispose every tracked call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using Welnolin;
using Welnolin.LanbeNo;
using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.DataObjects.Classes;
using Welnolin.LanbeNo.Monitoring;
using Welnolin.LanbeNo.Softphone;

using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Infrastructure.Helpers;

using Properties = LanbeNo.Ui.Infrastructure.Properties;
using LanbeNo.Ui.Services.Calls;

namespace LanbeNo.Ui.Services
{
    /// <summary>
    ///     Service for controlling calls.
    /// </summary>
    public sealed class CallService<TParent> : ServiceBase<TParent>, ICallService where TParent : class
    {
        /// <summary>
        /// Object ids (strings) of call-party members that currently count as alerting, guarded by
        /// locking the list itself. StartAlertingNewCallMember refuses an id that is already
        /// present, and StopAlertingCallMember stops all sound once the list becomes empty.
        /// </summary>
        private readonly IList<string> _alertingCallMembers = new List<string>();
        /// <summary>
        /// Cache of shortcodes filled by LoadShortcodesAsync and guarded by locking the list
        /// itself. Readers get an array copy through Shortcodes, so they never see the list change
        /// under them.
        /// </summary>
        private readonly List<IShortcode> _shortcodes = new List<IShortcode>();
        private bool _disposed;

        /// <summary>
        /// Backing field for ActiveCall. It is set when a call's local member reaches Connected and
        /// cleared when the local member of a call with the same id disconnects.
        /// </summary>
        private ICall _activeCall;

        /// <summary>
        /// Set by OnCallMonitorCreated. When the softphone is disabled, MakeCall places calls
        /// through this monitor, so MakeCall warns and returns false while it is null.
        /// </summary>
        private MCallMonitor _myCallMonitor;

        /// <summary>
        /// Holds at most one countdown. BeginAutoAnswer creates it only while it is null, and
        /// CleanupActiveAutoAnswer swaps it to null atomically before disposing it.
        /// </summary>
        private AutoAnswerTimer _autoAnswerTimer;

        /// <summary>
        /// Calls are added by the call-created handlers and removed on a local disconnect or a
        /// purge. The list has no lock, so several readers take a ToArray snapshot before looping.
        /// </summary>
        public List<ICall> Calls { get; } = new List<ICall>();

        /// <summary>
        /// Tick count of the last copy-and-dial hotkey press. HotkeyService_HotkeyDetected uses it
        /// to ignore presses that come too close together.
        /// </summary>
        private ulong _lastCopyPhoneNumberToClipboardCallTickCount;

        /// <summary>
        /// Subscription to MakeCallEvent. It stays null for users who are not identity users and is
        /// disposed in Dispose.
        /// </summary>
        private Prism.Events.SubscriptionToken _makeCallToken;

        /// <summary>
        /// The base class receives the "CallService" log writer under the "calls" log. Hotkey and
        /// second-instance dialing are hooked up only when isIdentityUser is true, so other owners
        /// can only dial through the public methods.
        /// </summary>
        public CallService(TParent owner, bool isIdentityUser) : base(Platform.Current.GetLogWriter("calls")["CallService"])
        {
            Owner = owner;

            if (isIdentityUser)
            {
                var telephonyService = ClientService.ClientContext.HotkeyService;
                if (telephonyService != null) telephonyService.HotkeyDetected += HotkeyService_HotkeyDetected;
                // Calls asked for by a second start of the program (tel: / callto: arguments).
                _makeCallToken = ClientService.ClientContext.EventAggregator?.GetEvent<MakeCallEvent>().Subscribe(e => OnSingleInstanceMakeCall(this, e), Prism.Events.ThreadOption.BackgroundThread, true);
            }
        }


        /// <summary>
        /// Loads shortcodes when the service starts. LoadShortcodesAsync logs its own failures and
        /// returns false instead of throwing, so a failed load only leaves the shortcode list
        /// empty.
        /// </summary>
        protected override async void OnStarting()
        {
            Log.Info("Starting call service");

            await LoadShortcodesAsync();

            Log.Info("Call service started");
        }


        protected override void OnStopping()
        {
            Log.Info("Stopping call service");

            // Calls are purged while event listeners are still attached, so subscribers still get
            // CallsCleared if any calls existed. Dispose, by contrast, clears its listeners before
            // purging.
            PurgeAndClearAllCalls();

            // Reading the field into a local and nulling it first means a later MakeCall sees no
            // monitor even while the handler is being detached.
            var monitor = _myCallMonitor;
            _myCallMonitor = null;
            if (monitor != null)
            {
                monitor.PropertyChanged -= CallMonitor_PropertyChangedEvent;
            }

            // LoadShortcodesAsync skips loading only when the list is non-empty, so clearing it
            // here lets a restart load the shortcodes again.
            lock (_shortcodes)
            {
                _shortcodes.Clear();
            }

            Log.Info("Call service stopped");
        }

        /// <summary>
        ///     Gets the number of calls there are in our Calls collection.
        /// </summary>
        public int NumberOfCalls
        {
            get
            {
                // Returns the count of the Calls list without taking a snapshot; the value is
                // logged only when verbose logging is on.
                var numberOfCalls = Calls.Count;

                if (Log.IsVerboseEnabled)
                {
                    Log.Verbose(string.Format("NumberOfCalls = {0}", numberOfCalls));
                }

                return numberOfCalls;
            }
        }


        /// <summary>
        ///     Gets the number of call-party-members we currently think are in alerting state.
        ///     When this returns a value greater then 0 we have call-party-members on alert, who requires our attention. 
        ///     We track those call-party-members by there objectid's, because i dont know if 
        ///     C# guarantees that the two instances returned by Equals() and GetHashCode() is the same.
        /// </summary>
        public int CallsInAlertingStateCount
        {
            get
            {
                // Counts distinct member ids because StartAlertingNewCallMember rejects
                // duplicates. A member on both sides of a call therefore counts once per object
                // id, not once per event.
                lock (_alertingCallMembers) return _alertingCallMembers.Count;
            }
        }

        /// <summary>
        ///     Hangs up the call identified by the id.
        /// </summary>
        public void HangupCall(string callId)
        {
            // An unknown id makes GetCallWithId log a warning and return null, and the
            // null-conditional call then does nothing.
            Log.Info("HangupCall(" + callId + ").");
            var call = (Call)GetCallWithId(callId);
            call?.LocalMember.Hangup();
        }


        /// <summary>
        ///     Reschedules auto answer based on user preferences.
        /// </summary>
        /// <remarks>
        ///     Will start timer only if the user enabled auto answer.
        /// </remarks>
        public void BeginAutoAnswer()
        {
            // The configuration switch is checked on every call, so turning auto answer off stops
            // new countdowns but leaves a running one alone.
            if (!ClientService.ClientContext.Configuration.AutoAnswerCalls)
            {
                return;
            }

            // Only one countdown may run at a time; a second request is logged and dropped rather
            // than restarting the timer.
            if (_autoAnswerTimer != null)
            {
                Log.Warn("Unable to schedule AutoAnswer since we already have an active timer..");
                return;
            }

            // The configured timeout is passed in seconds; AutoAnswerTimer multiplies it by 1000.
            // For example, a timeout of 5 gives a 5000 ms countdown.
            _autoAnswerTimer = new AutoAnswerTimer(Log, this, ClientService.ClientContext.Configuration.AutoAnswerCallTimeout);
        }

        /// <summary>
        ///     Answers active incomming call
        /// </summary>
        /// <remarks>
        ///     This function Answers the call if there is one, and it is in alerting state.
        /// </remarks>
        public void AnswerActiveParty()
        {
            // The call comes from GetActiveParty, so a connected remote member wins; failing that,
            // the member with the highest state priority is used. The answer goes through
            // ICall.Answer.
            var call = GetActiveParty()?.Call;
            if (call != null)
            {
                Log.Info("Answering call with call-id: '" + call.CallId + "'");
                call.Answer();
            }
            else
            {
                Log.Warn("Unable to answer because there was no active party..");
            }
        }

        /// <summary>
        ///     Answers call identified by call-id
        /// </summary>
        /// <remarks>
        ///     This function Answers the call if there is one.
        /// </remarks>
        public void AnswerCall(string callId)
        {
            Log.Info("AnswerCall(" + callId + ").");
            var call = (Call)GetCallWithId(callId);
            if (call == null) return;
            // Unlike AnswerActiveParty, this answers the SPCall directly and does not wait for the
            // result; failures are not reported back to the caller.
            call.SpCall.AnswerAsync().Forget();
        }

        /// <summary>
        ///     Parks the call identifed by call-id
        /// </summary>
        /// <remarks>
        ///     This function Puts any remote call-party-members identified by call-id on hold
        /// </remarks>
        public void ParkCall(string callId)
        {
            Log.Info("ParkCall(" + callId + ").");
            var call = (Call)GetCallWithId(callId);

            // Only parties whose origin is Remote are put on hold, so the local party stays as it
            // is. The parties are copied to an array before the loop.
            if (call != null && call.SpCall.Parties.Any())
            {
                var remoteMembers = call.SpCall.Parties?.ToArray();
                if (remoteMembers != null)
                    foreach (var remoteMember in remoteMembers)
                    {
                        if (remoteMember.Origin == SPCallOrigin.Remote)
                        {
                            remoteMember.HoldAsync().Forget();
                        }
                    }
            }
        }

        /// <summary>
        ///     Sends a DTMF tone on the call identified by "callId".
        /// </summary>
        public void SendDtmf(string callId, string digit, bool enableUserFeedback)
        {
            Log.Info("SendDtmf(" + callId + ", '" + digit + "').");

            var call = (Call)GetCallWithId(callId);
            if (call != null)
            {
                // The DTMF request is fire-and-forget. When enableUserFeedback is true, the local
                // tone plays right away, whether or not the send succeeds.
                call.SpCall.SendDtmf(digit).Forget();

                if (enableUserFeedback)
                {
                    ClientService.ClientContext.SoundManager.PlayDtmfTone(digit);
                }
            }
        }


        public async Task RetrieveCallAsync()
        {
            // Works only when the owner is a User, because the move goes through that user's
            // LineMonitor; for any other owner the method returns without doing anything.
            if (Owner is User user)
            {
                try
                {                        
                    var moveResult = await user.LineMonitor.MoveCallAsync(DeviceClass.LanbeNo);
                    if(moveResult.Code != ErrorCode.Success)
                    {
                        // A failed move shows the server's localized text when there is one;
                        // otherwise it shows the generic retrieve-call error. Either way it is a
                        // warning, not an error.
                        var error = Properties.Resources.ErrorRetrievingCall;
                        if(moveResult.HaveLocalizedText)
                        {
                            error = moveResult.LocalizedText;
                        }
                        ClientService.ClientContext.NotificationService.Warn(error);
                    }
                }
                catch (Exception e)
                {
                    // Exceptions are logged and shown as an error notification and are not
                    // rethrown, so awaiting callers never see a fault.
                    Log.Error("Error requesting a move of active call from other device.", e);
                    ClientService.ClientContext.NotificationService.Error(Properties.Resources.ErrorRetrievingCall);
                }
            }
        }

        public async Task SendCallToMobileAsync()
        {
            if (Owner is User user)
            {
                try
                {
                    // Same flow as RetrieveCallAsync but with the Mobile device class. Here
                    // success also shows an info notification that the call is being forwarded.
                    var moveResult = await user.LineMonitor.MoveCallAsync(DeviceClass.Mobile);
                    if (moveResult.Code != ErrorCode.Success)
                    {
                        var error = Properties.Resources.ErrorSendingCall;
                        if (moveResult.HaveLocalizedText)
                        {
                            error = moveResult.LocalizedText;
                        }
                        ClientService.ClientContext.NotificationService.Warn(error);
                    }
                    else
                    {
                        ClientService.ClientContext.NotificationService.Info(Properties.Resources.ForwardingCallToMobile);

                    }
                }
                catch (Exception e)
                {
                    Log.Error("Error requesting a move of active call from other device.", e);
                    ClientService.ClientContext.NotificationService.Error(Properties.Resources.ErrorSendingCall);
                }
            }
        }

        public bool AllowsMoveCall
        {
            get
            {
                var b = false;

                // Returns false for an owner that is not a User, for a missing LineMonitor, and
                // when the ACL check throws. The exception is only logged.
                if (Owner is User user)
                {
                    try
                    {
                        b = user?.LineMonitor?.ACL.HasAccess(MLineMonitorPermission.MoveCall) ?? false;
                    } catch(Exception ex)
                    {
                        Log.Error("Error requesting a move of active call from other device.", ex);
                    }
                }

                return b;
            }
        }

        public IList<ICallPartyMember> GetAvailableMembers()
        {
            var list = new List<ICallPartyMember>();

            // Works on a snapshot of Calls so that calls added or removed while it loops do not
            // disturb the enumeration.
            var ar = Calls.ToArray();

            foreach (var call in ar)
            {
                var members = call.GetRemoteMembers();
                if (members != null)
                    foreach (var partyMember in members)
                    {
                        // Duplicates are filtered with List.Contains, which uses the members'
                        // Equals, so a member returned by two calls appears once.
                        if (partyMember.IsRemotePart && !list.Contains(partyMember))
                        {
                            list.Add(partyMember);
                        }
                    }
            }

            return list;
        }

        /// <summary>
        /// Set by MakeCall before the destination is validated, so it holds even numbers that could
        /// not be dialled; Clear resets it to DialerHistoryItem.Empty.
        /// </summary>
        public DialerHistoryItem LastDialedNumber { get; private set; }


        public ICallPartyMember GetActiveParty()
        {
            // Returns null when there are no calls. Otherwise it returns the first connected
            // remote member in Calls order; if there is none, it falls back to
            // GetFirstPartyAccordingToPriority.
            ICallPartyMember partyMember = null;
            var calls = Calls.ToArray();
            if (calls != null && calls.Any())
            {
                foreach (var call in calls)
                {
                    if (TryGetActivePartyFromCall(call, out partyMember))
                    {
                        break;
                    }
                }
                if (partyMember == null)
                {
                    partyMember = GetFirstPartyAccordingToPriority();
                }
            }

            return partyMember;
        }

        public ICall ActiveCall
        {
            get => _activeCall;
            private set
            {
                // The setter compares references, so setting the same call again raises nothing. A
                // real change raises PropertyChanged for ActiveCall and HaveActiveCall, then
                // ActiveCallChanged carrying the new value, which may be null.
                if (!ReferenceEquals(_activeCall, value))
                {
                    _activeCall = value;
                    OnPropertyChanged(nameof(this.ActiveCall));
                    OnPropertyChanged(nameof(this.HaveActiveCall));
                    ActiveCallChanged?.Invoke(this, new ActiveCallChangedEventArgs(value));
                }
            }
        }
        public bool HaveActiveCall => _activeCall != null;

        public bool HasRingingCallPartyMembers
        {
            get
            {
                // True while at least one member id is in the alerting set. PropertyChanged for
                // this property is raised whenever the set gains or loses an id.
                lock (_alertingCallMembers) return _alertingCallMembers.Any();
            }

        }
        public event EventHandler<NewCallEventArgs> NewCall;
        public event EventHandler<CallEndedEventArgs> CallEnded;
        public event EventHandler<EventArgs> CallsCleared;
        public event EventHandler<ActiveCallChangedEventArgs> ActiveCallChanged;
        public event EventHandler<ActiveCallPartyChangedEventArgs> ActiveCallPartyChanged;
        public event EventHandler<AutoAnswerProgressEventArgs> AutoAnswerProgress;

        public WhisperOptions GetWhisperConfiguration()
        {
            // The whisper file name is read from the "Audio" section, key "WhisperFilename01",
            // with an empty default. An empty name or a disabled EnableWhisper option returns
            // null.
            var filename = LanbeNoSettings.GetSetting("Audio", "WhisperFilename01", string.Empty);

            if (ClientService.ClientContext.Configuration.EnableWhisper && !string.IsNullOrEmpty(filename))
            {
                var whisperPath = Path.Combine(AppInfo.GetWhisperMediaDirectory().FullName, filename);

                // A configured file that is missing from the whisper media directory also returns
                // null, so callers only get options that point at an existing file.
                if (File.Exists(whisperPath))
                {
                    // Backslashes are replaced with forward slashes before building the URI, so a
                    // Windows path is turned into a file URI with '/' separators.
                    return new WhisperOptions(new Uri(new Uri("file:///"), new Uri(whisperPath.Replace('\\', '/'))));
                }
            }

            return null;
        }



        private bool TryGetActivePartyFromCall(ICall call, out ICallPartyMember party)
        {
            // Reports the first remote member whose IsConnected is true. With none, party is null
            // and the result is false, and GetActiveParty moves on to the next call.
            party = null;
            var value = false;
            var partyMembers = call.GetRemoteMembers();
            if (call != null && partyMembers.Any())
            {
                foreach (var member in partyMembers)
                {
                    if (member.IsConnected)
                    {
                        party = member;
                        value = true;
                        break;
                    }
                }
            }
            return value;
        }

        private static int GetPriorityFromCallState(SPCallState state)
        {
            // Ranks states for GetFirstPartyAccordingToPriority: Connected beats Incoming, which
            // beats alerting, which beats OutboundCalling and RemotelyHeld. Lit ranks just above
            // any unlisted state, which gets -1.
            switch (state)
            {
                case SPCallState.Connected:
                    return 100;
                case SPCallState.Incoming:
                    return 90;
                case SPCallState.InboundAlerting:
                    return 80;
                case SPCallState.OutboundAlerting:
                    return 70;
                case SPCallState.OutboundCalling:
                    return 60;
                case SPCallState.RemotelyHeld:
                    return 50;
                case SPCallState.Lit:
                    return 2;
                default:
                    return -1;
            }
        }

        private ICallPartyMember GetFirstPartyAccordingToPriority()
        {
            // Walks the remote members of every call and keeps the one with the highest rank.
            // Because the comparison is strict, ties keep the earlier member: with OutboundCalling
            // (60) then RemotelyHeld (50), the first stays; with two InboundAlerting members (80
            // each), the first one seen is kept.
            ICallPartyMember partyMember = null;

            var calls = Calls.ToArray();
            if (calls.Any())
            {
                foreach (var call in calls)
                {
                    if (call != null)
                    {
                        var partyMembers = call.GetRemoteMembers();
                        foreach (var member in partyMembers)
                        {
                            if (partyMember == null)
                            {
                                partyMember = member;
                            }
                            else if (GetPriorityFromCallState(member.CallState) > GetPriorityFromCallState(partyMember.CallState))
                            {
                                partyMember = member;
                            }
                        }
                    }
                }
            }

            return partyMember;
        }

        internal void OnCallMonitorCreated(MMonitor mmonitor, MCallMonitor mcallMonitor)
        {
            if (Log.IsVerboseEnabled) Log.Verbose("OnCallMonitorCreated(" + mcallMonitor?.Master?.Extension + ", '" + mcallMonitor?.Master?.DisplayName + "', " + mcallMonitor?.ObjectId + ").");

            // The field is overwritten even with null, which leaves MakeCall without a monitor.
            _myCallMonitor = mcallMonitor;
            if (mcallMonitor == null) return;
            // Removing the handler before adding it means that reporting the same monitor twice
            // still leaves exactly one subscription.
            mcallMonitor.PropertyChanged -= CallMonitor_PropertyChangedEvent;
            mcallMonitor.PropertyChanged += CallMonitor_PropertyChangedEvent;

            ApplyCallMonitorPermissions(mcallMonitor);
        }

        private void ApplyCallMonitorPermissions(MCallMonitor callMonitor)
        {
            var allowCallProfiles = false;
            if (callMonitor != null)
            {
                // A null monitor leaves call profiles disallowed.
                allowCallProfiles = callMonitor.ACL.HasAccess(MCallMonitorPermission.CreateCallProfile);
            }

            // The permission is pushed to the current user's CallProfileService only when the
            // softphone is disabled; the cast requires the concrete CallProfileService<TParent>
            // type.
            if (!ClientService.ClientContext.SoftphoneEnabled)
            {
                ((CallProfileService<TParent>)ClientService.ClientContext.CurrentUser.CallProfileService).AllowCallProfiles = allowCallProfiles;
            }
        }

        void CallMonitor_PropertyChangedEvent(object sender, PropertyChangedEventArgs e)
        {
            // Only logs the change; no other state in this service depends on monitor property
            // changes.
            var callMonitor = (MCallMonitor)sender;
            if (Log.IsVerboseEnabled) Log.Verbose("CallMonitor_PropertyChanged(" + callMonitor.Master.Extension + ", " + e.PropertyName + ").");
        }


        internal void OnCallCreated(SPCall spCall)
        {
            // Default calls come from the softphone and UserMonitor calls come from the monitor;
            // any other type is logged and not tracked.
            switch (spCall.Type)
            {
                case SPCallType.Default:
                    OnSoftPhoneCallCreated(spCall);
                    break;
                case SPCallType.UserMonitor:
                    OnMonitorCallCreated(spCall);
                    break;
                default:
                    if (Log.IsVerboseEnabled) Log.Verbose($"Unknown call type '{spCall.Type}'. Ignoring this call");
                    break;
            }
        }


        private void OnSoftPhoneCallCreated(SPCall spCall)
        {
            // The logged count adds one because the new call has not yet been added to Calls.
            Log.Info($"OnSoftPhoneCallCreated({spCall.ObjectId}). {Calls.Count + 1} in memory.");

            Log.Info("Loading call");
            var call = new Call(spCall);
            var localPartyMember = call.LocalMember;

            if (Log.IsDebugEnabled)
            {
                Log.Debug($"LocalPartyMember callstate after loading call: {localPartyMember?.CallState}, reason: {localPartyMember?.DisconnectCause}");                
                Log.Debug("Adding call");
            }

            // The call is added before its handlers are attached and before NewCall is raised, so
            // NewCall subscribers already find it in Calls and through GetCallWithId.
            Calls.Add(call);                        

            if (Log.IsDebugEnabled)
            {
                Log.Debug("Call added");
                Log.Debug("Registering event handlers");
            }

            call.CallStateChanged += OnCall_CallStateChanged;
            call.ActiveCallPartyChanged += OnCall_ActiveCallPartyChanged;

            if (Log.IsDebugEnabled)
            {
                Log.Debug("Event handlers registered");
            }
            OnNewCall(call);
        }

        private void OnMonitorCallCreated(SPCall spCall)
        {
            var context = ClientService.ClientContext.Context;
            if (context == null) return;

            // Monitor calls are tracked only while the softphone is disabled; with the softphone
            // on, the same calls arrive as Default softphone calls.
            if (!context.Session.Softphone.Enabled)
            {
                if (Log.IsVerboseEnabled) Log.Verbose($"OnMonitorCallCreated('{spCall.ObjectId}'). {Calls.Count} call in memory.");

                var call = new Call(spCall);
                Calls.Add(call);
                call.CallStateChanged += OnCall_CallStateChanged;
                call.ActiveCallPartyChanged += OnCall_ActiveCallPartyChanged;
                OnNewCall(call);
            }
        }


        internal void OnNewCall(Call call)
        {
            NewCall?.Invoke(this, new NewCallEventArgs(call));
        }


        /// <summary>
        /// A null PhoneNumber becomes a null destination, which then goes through MakeCall's
        /// dialability check.
        /// </summary>
        public Task<bool> MakeCallAsync(PhoneNumber phonenumber)
        {
            return MakeCallAsync(phonenumber?.ToString());
        }

        public Task<bool> MakeCallAsync(string destination, string name = "")
        {
            // Runs the synchronous MakeCall on the thread pool; the task result is MakeCall's
            // true/false.
            return Task.Run(() => MakeCall(destination, name));
        }

        public bool MakeCall(PhoneNumber phonenumber)
        {
            return MakeCall(phonenumber?.ToString());
        }

        public bool MakeCall(string destination, string name = "")
        {
            Log.Info("MakeCall(" + destination + ", '" + name + "').");
            // Recorded before any validation, so LastDialedNumber reflects the latest attempt even
            // when it fails.
            LastDialedNumber = new DialerHistoryItem(name, destination);            

            // A destination that is not dialable skips the whole block and ends in the generic
            // "failed to make call" warning with the raw destination.
            if (PhoneNumberHelper.IsDialable(destination))
            {
                // The scrubbed number may differ from the input; that difference is only logged,
                // and the scrubbed form is what is dialled.
                var washedNumber = PhoneNumberHelper.ScrubbDestination(destination);
                if (destination != washedNumber)
                {
                    if (Log.IsVerboseEnabled) Log.Verbose("  Washed destination to '" + washedNumber + "'.");
                }

                // A destination that is dialable but scrubs down to blank shows its own warning
                // and returns before any line or monitor is touched.
                if (String.IsNullOrWhiteSpace(washedNumber))
                {
                    ClientService.ClientContext.NotificationService.Warn(Properties.Resources.ErrorCantDialEmptyDestination);
                    if (Log.IsVerboseEnabled) Log.Verbose($"Cant make call to empty destination. Ignoring MakeCall({destination}, {name})");
                    return false;
                }

                try
                {
                    var context = ClientService.ClientContext.Context;
                    // A missing client context returns false without the generic warning below.
                    if (context == null) return false;

                    // With the softphone on, MakeSoftPhoneCall decides the result and shows its
                    // own warnings.
                    if (context.Session.Softphone.Enabled)
                    {
                        return MakeSoftPhoneCall(washedNumber, name);

                    }
                    // The caller address comes from the selected call profile and may be null when
                    // no profile is selected.
                    var uri = ClientService.ClientContext.CurrentUser.CallProfileService.SelectedProfile?.CallUri;
                    var callerAddress = uri ?? null;
                    var callmonitot = _myCallMonitor;
                    // Without a call monitor, control leaves the try block and ends in the generic
                    // warning below.
                    if (callmonitot != null)
                    {
                        // The monitor call is fire-and-forget, so true here only means the request
                        // was sent.
                        callmonitot.MakeCallAsync(new Uri("tel:" + washedNumber), callerAddress).Forget();
                        return true;
                    }

                }
                catch (Exception ex)
                {
                    // Exceptions are logged, then fall through to the generic warning and false.
                    Log.Error("Failed to execute makecall", ex);
                }
            }

            ClientService.ClientContext.NotificationService.Warn(string.Format(Properties.Resources.ErrorFailedToMakeCall, destination));
            return false;
        }

        private bool MakeSoftPhoneCall(string destination, string displayName)
        {
            // Needs a line in the NotUsed state; without one the user gets the no-free-lines
            // warning.
            var result = GetFirstFreeLine(out SPLine line);

            if (!result)
            {
                ClientService.ClientContext.NotificationService.Warn(string.Format(Properties.Resources.ErrorCantCallBecauseNoFreeLines, destination));
                Log.Warn($"Cant make call to {destination} because you have no free lines. Ignoring MakeCall({destination}, {displayName})");
                return false;
            }

            // The free line's primary call is used when other calls already exist; with no calls
            // at all, the line itself places the call.
            var callToMake = line.PrimaryCall;
            var options = new MakeCallOptions { DisplayName = displayName };

            var uri = ClientService.ClientContext.CurrentUser.CallProfileService.SelectedProfile?.CallUri;
            var callerAddress = uri ?? null;

            // Only a non-null profile URI is copied into the options, so with no profile the
            // caller address stays at its default.
            if (callerAddress != null)
            {
                options.CallerAddress = callerAddress;
            }

            if (!Calls.Any())
            {
                line.MakeCallAsync(new Uri("tel:" + destination), options).Forget();
            }
            else if (callToMake != null)
            {
                // With calls already present but no primary call on the free line, the method
                // warns and returns false instead of dialling.
                callToMake.MakeCallAsync(new Uri("tel:" + destination), options).Forget();
            }
            else
            {
                ClientService.ClientContext.NotificationService.Warn(string.Format(Properties.Resources.ErrorFailedToMakeCall, destination));
                Log.Warn($"Cant make call to {destination} because line is either busy but cant find any active call. Ignoring MakeCall({destination}, {displayName})");
                return false;
            }

            // True means the fire-and-forget request was issued, not that the call was set up.
            return true;
        }

        public async Task<bool> LoadShortcodesAsync()
        {
            Log.Info("Loading shortcodes.");

            lock (_shortcodes)
            {
                // Loading happens only once while the cache is non-empty; OnStopping and Dispose
                // clear it so that a reload is possible.
                if (_shortcodes.Any()) return true;
            }

            try
            {
                // The query runs outside the lock, and the lock is taken again only to add the
                // results.
                var output = await ClientService.ClientContext.Context.Core.QueryDataObjectsAsync<ShortcodeDataObject>().ConfigureAwait(false);
                if(output.Result.Code == ErrorCode.Success)
                { 
                    var newCount = 0;

                    var dos = output.Value;

                    lock (_shortcodes)
                    {
                        foreach (var shortcodeDataObject in dos)
                        {
                            // Null data objects are skipped, so newCount can be lower than the
                            // number of objects the query returned.
                            if (shortcodeDataObject != null)
                            {
                                var item = new Shortcode(shortcodeDataObject);
                                _shortcodes.Add(item);
                            }
                        }
                        newCount = _shortcodes.Count;
                    }

                    Log.Info($"Finished loading {newCount} shortcodes..");
                    return true;

                }
                else
                {
                    // A non-success result is logged with its code and localized text and ends in
                    // false; the cache stays empty.
                    Log.Error($"Failed to load shortcodes code: {output.Result.Code}, message: {output.Result.LocalizedText} .");
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error when loading shortcodes", ex);
            }

            return false;
        }

        public IEnumerable<IShortcode> Shortcodes
        {
            get
            {
                // Returns a copy, so callers can enumerate it while a load or clear is running.
                lock (_shortcodes) return _shortcodes.ToArray();
            }
        }

        public async Task<bool> BlindCallTransferAsync(string callId, string destination, string name, string objectId)
        {
            // Delegates with an empty party id, so the party is chosen from the call id (or from
            // the only call).
            return await BlindCallTransferAsync(callId, string.Empty, destination, name, objectId).ConfigureAwait(false);
        }
        public async Task<bool> BlindCallTransferAsync(string callId, string partyId, string destination, string name, string objectId)
        {
            Log.Info("BlindCallTransferAsync('" + callId + "', '" + partyId + "', '" + destination + "').");
            // With no calls there is nothing to transfer, and false is returned without logging.
            if (Calls == null || !Calls.Any()) return false;

            var hasCallId = !string.IsNullOrWhiteSpace(callId);
            var hasPartyId = !string.IsNullOrWhiteSpace(partyId);
            // With neither id given and exactly one call, that call is used. With two or more
            // calls and no ids, nothing is picked and the method logs "call not found".
            if (!hasCallId && !hasPartyId && Calls.Count == 1)
            {
                callId = Calls[0].CallId;
                hasCallId = true;
            }
            SPCallParty party = null;
            // With only a call id, the first party that is not the local one and is in the
            // Connected state becomes the transfer target; held or ringing parties are skipped.
            if (hasCallId && !hasPartyId)
            {
                if (GetCallWithId(callId) is Call call && call.SpCall != null && call.SpCall.Parties != null && call.SpCall.Parties.Any())
                {
                    foreach(var p in call.SpCall.Parties)
                    {
                        if (p.IsSelf() || p.State != SPCallState.Connected) continue;
                        party = p;
                        break;
                    }
                }
            }
            else if (hasPartyId)
            {
                // A party id takes precedence over a call id and is looked up across all calls,
                // ignoring case.
                party = GetSpCallPartyWithId(partyId);
            }

            if (party != null)
            {
                // Cleanup is used here rather than ScrubbDestination, and the cleaned number is
                // what goes into the tel: URI.
                var washedDestination = PhoneNumberHelper.Cleanup(destination);
                if (destination != washedDestination)
                {
                    if (Log.IsVerboseEnabled)
                    {
                        Log.Verbose("  Washed destination to '" + washedDestination + "'.");
                    }
                }

                // The literal "VOICEMAIL" (matched by exact case) maps to the voicemail URN;
                // anything else becomes tel: followed by the cleaned number.
                var address = new Uri(destination == "VOICEMAIL" ? "urn:x-welnolin:my:voicemail" : "tel:" + washedDestination);
                // The transfer is a MakeCall on the chosen party with an Unscreened intent, and it
                // is awaited, so the return value reflects the server's result code.
                var result = await party.MakeCallAsync(address, new MakeCallOptions { Intent = MakeCallIntent.Unscreened }).ConfigureAwait(false);
                Log.Info($"MakeCallAsync('{address.AbsoluteUri}') returns {result.Code}.");
                return result.Code == ErrorCode.Success;
            }

            Log.Error("Unable to invoke BlindCallTransferAsync('" + callId + "'), call not found.");
            return false;
        }

        internal bool GetFirstFreeLine(out SPLine freeLine)
        {
            var result = false;
            freeLine = null;
            var context = ClientService.ClientContext.Context;
            if (context == null) return false;

            // Lines are checked in the order the softphone lists them, and the first NotUsed one
            // wins; other states are only logged at debug level.
            var availableLines = context?.Session?.Softphone?.Lines;
            if (availableLines != null)
            {
                Log.Debug("Checking available lines for one that is online");

                foreach (var availableLine in availableLines)
                {
                    var lineState = availableLine.State;
                    if (lineState == SPLineState.NotInUse)
                    {
                        freeLine = availableLine;
                        result = true;
                        break;
                    }
                    else
                    {
                        Log.Debug($"Checked '{availableLine.Name}' but it was currently: {lineState}");
                    }
                }
            }

            if (result)
            {
                Log.Info("Found a free line. '" + freeLine?.Name + "'");
            }
            else
            {
                Log.Warn("Found no free lines.");
            }

            return result;
        }

        private void OnCall_ActiveCallPartyChanged(object sender, ActiveCallPartyChangedEventArgs e)
        {
            if (Log.IsVerboseEnabled) Log.Verbose("OnLanbeNoCall_ActiveCallPartyChanged() Address='" + e?.ActiveParty?.ActiveMemberAddress + "'");
            // The call's event is passed on with the original sender, so subscribers receive the
            // Call, not this service.
            ActiveCallPartyChanged?.Invoke(sender, e);
        }

        private void OnCall_CallStateChanged(object sender, CallStateChangedEventArgs eventArgs)
        {
            // Events from a sender that is not an ICall are ignored.
            if (!(sender is ICall call)) return;

            var newCallState = eventArgs.NewCallState;
            var partyMember = eventArgs.PartyMember;
            var callDisconnectCause = eventArgs.DisconnectCause;
            if (Log.IsVerboseEnabled) Log.Verbose($"OnLanbeNoCall_CallStateChanged(CallId:'{call.CallId}', State:'{newCallState}' cause: {callDisconnectCause}, Address:'{partyMember.ActiveMemberAddress}', IsLocal:'{partyMember.IsLocalPart}')");

            // Local-member changes drive alerting for inbound calls, ActiveCall and call removal.
            // Remote-member changes matter only on outbound calls, where they drive the ringback
            // tone.
            if (partyMember.IsLocalPart)
            {
                switch (newCallState)
                {
                    case SPCallState.OutboundAlerting:
                    case SPCallState.InboundAlerting:
                    {
                        // Local alerting starts a ring only for an inbound call; the local member
                        // of an outbound call alerting changes nothing here.
                        if (partyMember.IsInboundCall)
                        {
                            StartAlertingNewCallMember(partyMember);
                            return;
                        }
                        break;
                    }
                    case SPCallState.Connected:
                    {
                        // Stopping the alert also cancels a running auto-answer countdown, and the
                        // connected call becomes ActiveCall.
                        StopAlertingCallMember(partyMember);
                        ActiveCall = call;
                        return;
                    }
                    case SPCallState.Disconnected:
                    {
                        // A local disconnect ends the call for this service: the alert is stopped,
                        // then the call is removed and cleaned up.
                        StopAlertingCallMember(partyMember);
                        OnLocalPart_Disconnected(call, partyMember);
                        return;
                    }
                }
            }
            else
            {
                // is remote party
                if (partyMember.IsOutboundCall)
                {
                    switch (newCallState)
                    {
                        case SPCallState.OutboundAlerting:
                        case SPCallState.InboundAlerting:
                        {
                            StartAlertingNewCallMember(partyMember);
                            return;
                        }
                        case SPCallState.Connected:
                        {
                            // Once the remote side answers, its alert entry is removed, which
                            // stops the ringback once no other member is alerting.
                            StopAlertingCallMember(partyMember);
                            return;
                        }
                        case SPCallState.Disconnected:
                        {
                            // For Busy or NoAnswer the remote member's alert entry is not removed
                            // here; it stays until something else stops it, such as
                            // CleanupAfterCall, which stops every member of the call.
                            switch (callDisconnectCause)
                            {
                                case SPCallDisconnectCause.Busy:
                                case SPCallDisconnectCause.NoAnswer:break;
                                default:
                                    {
                                        StopAlertingCallMember(partyMember);
                                        break;
                                    }
                            }

                            break;
                        }
                    }
                }
            }
        }

        private void OnLocalPart_Disconnected(ICall call, ICallPartyMember callPartyMember)
        {
            var callId = call.CallId;
            // Call ids are compared ignoring case, so ActiveCall is cleared even when the ids
            // differ only in letter case.
            if (string.Equals(_activeCall?.CallId, callId, StringComparison.InvariantCultureIgnoreCase))
            {
                ActiveCall = null;
            }

            // CallEnded and the cleanup run only when the call was actually in the list, so a
            // second disconnect event for the same call does not raise CallEnded again.
            if (Calls.Remove(call))
            {
                Log.Info($"Removed call '{callId}' from memory. {Calls.Count} call(s) left in memory.");
                CallEnded?.Invoke(this, new CallEndedEventArgs(callId));
                CleanupAfterCall(call);
            }

            // The idle handling runs whenever the list is empty after this point, even if this
            // call had already been removed earlier.
            if (!Calls.Any())
            {
                var mediaDeviceManager = ClientService.ClientContext.MediaDeviceManager;
                if (mediaDeviceManager != null)
                {
                    // With no calls left, the microphone is unmuted and the speakerphone switched
                    // off, so the next call starts from the default audio state.
                    if (mediaDeviceManager.MicrophoneMuted)
                    {
                        mediaDeviceManager.MuteMicrophone(false);
                    }

                    if (mediaDeviceManager.SpeakerphoneActive)
                    {
                        mediaDeviceManager.SpeakerphoneActive = false;
                    }
                }

                // Resumes the media player, if there is one, once the last call is gone.
                ClientService.ClientContext.MediaplayerService?.Play();

                SendCallsClearedEvent();
                return;
            }

            if (Log.IsVerboseEnabled) Log.Verbose($"There are still {Calls.Count} calls left in memory.");
        }

        private bool StartAlertingNewCallMember(ICallPartyMember alertingMember)
        {
            var objectId = alertingMember.ObjectId;
            string[] objectIds = null;
            // The add and the snapshot happen under the lock, while logging and the sound decision
            // use the snapshot outside it.
            lock (_alertingCallMembers)
            {
                if (_alertingCallMembers.Contains(objectId))
                {
                    if (Log.IsVerboseEnabled) Log.Verbose("StartAlertingNewCallMember() : memberId:'" + objectId + "' is already alerting..");
                    return false;
                }
                if (Log.IsVerboseEnabled) Log.Verbose("StartAlertingNewCallMember() : memberId:'" + objectId + "'");
                _alertingCallMembers.Add(objectId);
                objectIds = _alertingCallMembers.ToArray();
            }
            Log.Verbose($"StartAlertingNewCallMember() : After adding memberId='{objectId}', we now contain {objectIds.Length} ids");
            for (var n = 0; n < objectIds.Length; n++)
            {
                Log.Verbose($"\t[{n}] : memberId='{objectIds[n]}'");
            }

            // The snapshot includes the member just added, so this flag is true whenever the
            // method gets past the duplicate check.
            var previousAlertingCallMemberFound = objectIds.Any();
            OnPropertyChanged(nameof(HasRingingCallPartyMembers));

            // With that flag set, the choice depends only on the audio codec. A member with a
            // codec gets no tone. A member without one gets IncomingCall if inbound and
            // OutboundCall otherwise.
            var ringTone = ApplicationSound.None;
            if (alertingMember.HaveAudioCodec)
            {
                if (Log.IsVerboseEnabled) Log.Verbose(alertingMember.IsInboundCall ? "StartAlertingNewCallMember() : Alerting callpartymember has an audiocode so dont play inbound call notification.." : "StartAlertingNewCallMember() : Alerting callparty member has an audiocodec so dont play outbound call notification..");
            }
            else if (previousAlertingCallMemberFound && !alertingMember.HaveAudioCodec)
            {
                if (alertingMember.IsInboundCall)
                {
                    ringTone = ApplicationSound.IncomingCall;
                }
                else
                {
                    ringTone = ApplicationSound.OutboundCall;
                }
            }

            if (ringTone != ApplicationSound.None)
            {
                if (Log.IsVerboseEnabled) Log.Verbose($"StartAlertingNewCallMember() : Notifying SoundManager to start playing {ringTone} call notification");
                // The ring tone is handed to the SoundManager with both flags set to true.
                ClientService.ClientContext.SoundManager.Play(ringTone, true, true);
            }

            // True means the member was newly added to the alerting set; false means it was
            // already there.
            return true;
        }

        private void StopAlertingCall(ICall call)
        {
            Log.Info($"StopAlertingCall() : {call}");
            // Stops alerting on the local member and on each remote member of the call. Members
            // that were not alerting are just logged, so this works on any call.
            var localMember = call.LocalMember;
            if (localMember != null)
            {
                StopAlertingCallMember(localMember);
            }
            var membersAr = call.GetRemoteMembers();
            foreach (var member in membersAr)
            {
                StopAlertingCallMember(member);
            }
        }

        private void StopAlertingCallMember(ICallPartyMember callMember)
        {
            // Any stop request cancels a pending auto-answer, even for a member that turns out not
            // to be alerting.
            CleanupActiveAutoAnswer();

            var objectId = callMember.ObjectId;
            string[] objectIds = null;
            lock (_alertingCallMembers)
            {
                // Remove returns false for an id that is not in the set, which ends the method
                // before the property change and the sound stop.
                if (!_alertingCallMembers.Remove(objectId))
                {
                    if (Log.IsVerboseEnabled) Log.Verbose("StopAlertingCallMember() : memberObjectId='" + objectId + "' does not seem to be alerting right now..");
                    return;
                }
                objectIds = _alertingCallMembers.ToArray();
            }
            Log.Verbose($"StopAlertingCallMember() : After removing memberId='{objectId}' we now contain {objectIds.Length} ids");
            for (var n = 0; n < objectIds.Length; n++)
            {
                Log.Verbose($"\t[{n}] : memberId='{objectIds[n]}'");
            }
            // Sound stops only when no member id is left, so one call ending does not silence
            // another call that is still ringing.
            var stillAlertingCallMembers = objectIds.Any();
            OnPropertyChanged(nameof(HasRingingCallPartyMembers));

            if (stillAlertingCallMembers)
            {
                if (Log.IsVerboseEnabled) Log.Verbose($"StopAlertingCallMember() : We still have {objectIds.Length} calls in alerting state");
            }
            else
            {
                if (Log.IsVerboseEnabled) Log.Verbose("StopAlertingCallMember() : Notifying SoundManager to stop all playback..");
                ClientService.ClientContext.SoundManager.StopAllAsync().Forget();
            }
        }

        private void CleanupActiveAutoAnswer()
        {
            // Interlocked.Exchange lets only one caller get the timer instance, so the timer path
            // and a state change cannot dispose it twice.
            var instance = Interlocked.Exchange(ref _autoAnswerTimer, null);
            if (instance == null) return;

            if (Log.IsVerboseEnabled) Log.Verbose("Stopping active auto answer timer");
            instance.Dispose();
        }

        private void SendCallsClearedEvent([CallerMemberName] string callingMethod = null)
        {
            if (Log.IsDebugEnabled) Log.Debug($"Signalling CallsCleared called from: '{callingMethod}'");

            // The delegate is copied first so that a subscriber leaving between the null check and
            // the call cannot cause a null invocation; callingMethod is filled in by the compiler
            // for the log.
            var callsCleared = CallsCleared;
            if (callsCleared == null)
            {
                if (Log.IsVerboseEnabled) Log.Verbose("No event listeners is registered for CallsCleared event");
                return;
            }

            if (Log.IsVerboseEnabled) Log.Verbose("Signalling CallsCleared called..");
            callsCleared(this, EventArgs.Empty);
        }

        private void PurgeAndClearAllCalls()
        {
            Log.Info($"PurgeAndClearCalls(). {Calls.Count} call(s) to purge and dispose.");
            // The count is taken before purging, so CallsCleared is raised only when there was at
            // least one call to remove.
            var numberofCallsWeAreRemoving = Calls.Count;
            while (Calls.Any())
            {
                // Each call is cleaned up before it is removed, so its alert entries are dropped
                // while it can still list its members.
                var call = Calls.FirstOrDefault();
                if (call != null)
                {
                    CleanupAfterCall(call);
                    Calls.Remove(call);
                }
            }

            if (numberofCallsWeAreRemoving > 0)
            {
                SendCallsClearedEvent();
            }

        }
        private void CleanupAfterCall(ICall call)
        {
            var callId = call.CallId;
            Log.Info("CleanupCall() : Cleaning up call with callId: '" + callId + "'.");

            // Alerts are stopped first; that may stop all sounds and cancel auto answer if this
            // call held the last alerting member.
            StopAlertingCall(call);

            // Exceptions from Dispose are logged and swallowed, so the handlers below are always
            // detached and a purge goes on to the next call.
            try
            {
                call.Dispose();
            }
            catch (Exception e)
            {
                Log.Error("CleanupCall() : Exception trying to dispose call " + callId, e);
            }

            call.CallStateChanged -= OnCall_CallStateChanged;
            call.ActiveCallPartyChanged -= OnCall_ActiveCallPartyChanged;

            if (Log.IsVerboseEnabled) Log.Verbose("CleanupCall() : Call '" + callId + "' finished..");

        }

        internal void OnSingleInstanceMakeCall(object sender, MakeCallEventArgs e)
        {
            // Requests from a second start of the program go through MakeCall, so they get the
            // same validation and warnings as dialling in the UI.
            MakeCall(e.Destination, e.Name);
        }

        void HotkeyService_HotkeyDetected(object sender, HotkeyDetectedEventArgs e)
        {
            if (e.Action == HotkeyAction.CopyPhoneNumberToClipboardAndDial)
            {
                // The tick count is stored before the interval check, so every press moves the
                // window. For example, presses at 5000 and 5600 give 600, which is ignored; a
                // third press at 6700 gives 1100 and goes through. The first press compares
                // against 0 and passes.
                var tickCount = LanbeNo.Ui.Infrastructure.Helpers.NativeMethods.GetTickCount();
                var lastCallTickCount = _lastCopyPhoneNumberToClipboardCallTickCount;
                _lastCopyPhoneNumberToClipboardCallTickCount = tickCount;

                var timeElapsed = tickCount - lastCallTickCount;

                if (timeElapsed < 1000)
                {
                    return;
                }

                // The clipboard work runs through LanbeNoObject.RunOnUiThread, and the resulting
                // task is not awaited.
                LanbeNoObject.RunOnUiThread(() =>
                {
                    if (Log.IsVerboseEnabled)
                    {
                        Log.Verbose("Hotkey copy to clipboard activated");
                    }

                    InitCallFromClipboardText(Log).Forget();
                }, "HotkeyService_HotkeyDetected");
            }
        }
        async Task InitCallFromClipboardText(LogWriter log)
        {
            // If NativeMethods.CopyTextToClipboard reports failure, the method stops before
            // reading the clipboard.
            var actuallyCopied = NativeMethods.CopyTextToClipboard(log);
            if (!actuallyCopied)
            {
                if (Log.IsVerboseEnabled) log.Verbose("Failed to copy data to clipboard..");
                return;
            }

            // Waits 500 ms before reading, and ConfigureAwait(true) resumes on the captured
            // context, which WPF's Clipboard class needs because it runs only on an STA thread.
            await Task.Delay(500).ConfigureAwait(true);

            var clipboardText = Clipboard.GetText();
            var hasChanges = true;

            if (Log.IsVerboseEnabled) log.Verbose("Clipboard Data='" + clipboardText + "'");

            // An empty clipboard shows an error notification and places no call.
            if (string.IsNullOrEmpty(clipboardText) || !hasChanges)
            {
                if (Log.IsVerboseEnabled) log.Verbose("No data retrieved from clipboard");
                ClientService.ClientContext.NotificationService.Error("Unable to retrieve selected text..");
                return;
            }

            if (Log.IsVerboseEnabled) log.Verbose("Initiating call to : " + clipboardText);
            // The clipboard text goes straight into MakeCall, so non-dialable text ends in
            // MakeCall's "failed to make call" warning.
            if (!MakeCall(clipboardText) && Log.IsVerboseEnabled) Log.Verbose("Failed to initiated call..");
        }

        private string GetClipboardText(LogWriter log, TextDataFormat format)
        {
            var clipboardText = "";
            var maxTries = 10;
            // Tries up to 10 reads, sleeping 100 ms after each failure, and gives up after about
            // one second. Only the last failure is logged, and the method then returns an empty
            // string.
            for (var n = 1; n <= maxTries; n++)
            {
                try
                {
                    clipboardText = Clipboard.GetText(format);

                    if (Log.IsVerboseEnabled) log.Verbose(n == 1 ? "Successfully retrieved data from clipboard" : $"Successfully retrieved data from clipboard after {n} attempts");

                    break; //sucess...
                }
                catch (Exception e)
                {
                    if (n >= maxTries)
                        log.Error($"[{n}] Error when getting text from clipboard", e);
                }

                Thread.Sleep(100);
            }

            return clipboardText;
        }

        public ICall GetCallWithId(string callId)
        {
            // The match is exact and case-sensitive, unlike the case-insensitive comparisons in
            // OnLocalPart_Disconnected and GetSpCallPartyWithId; a miss is logged as a warning and
            // returns null.
            var foundCall = Calls.Find(x => x.CallId == callId);
            if (foundCall == null)
            {
                Log.Warn("Unable to find call with id '" + callId + "'.");
            }
            return foundCall;
        }

        internal SPCallParty GetSpCallPartyWithId(string objectId)
        {
            SPCallParty result = null;
            foreach (var c in Calls)
            {
                // Only Call instances are searched, because the parties come from the underlying
                // SPCall.
                if (!(c is Call call)) continue;
                if (call.SpCall?.Parties != null)
                {
                    // The break only leaves the current call's party list, so the search goes on
                    // through later calls and a match there replaces an earlier one.
                    foreach (var p in call.SpCall.Parties)
                    {
                        if (p.ObjectId.Equals(objectId, StringComparison.InvariantCultureIgnoreCase))
                        {
                            result = p;
                            break;
                        }
                    }
                }
            }

            return result;
        }
        public override void Clear()
        {
            // Resets only the last dialed number; calls, alerts and shortcodes are left untouched.
            LastDialedNumber = DialerHistoryItem.Empty;
        }

        private void RaiseAutoAnswerProgressEventArgs(AutoAnswerProgressEventArgs progress)
        {
            // Subscribers see the progress event, including the final one, before the timer is
            // cleaned up.
            AutoAnswerProgress?.Invoke(this, progress);

            // Ending or aborting the countdown disposes the timer and frees the slot, so
            // BeginAutoAnswer can start a new one.
            if (progress.State == AutoAnswerState.Aborted || progress.State == AutoAnswerState.EndReached)
            {
                CleanupActiveAutoAnswer();
            }
        }

        /// <summary>
        ///     A hack to revert whatever we have stored on clipboard.
        /// </summary>
        private class ClipboardSnapshot : IDisposable
        {
            /// <summary>
            /// Log writer for this snapshot; it stays null when no log was given, so every log call
            /// here is null-conditional.
            /// </summary>
            private LogWriter _log;
            private ClipboardDataType _dataType;
            private string _textData;

            /// <summary>
            /// Capturing happens in the constructor and restoring in Dispose, so the snapshot is
            /// meant for a using block around clipboard work.
            /// </summary>
            internal ClipboardSnapshot(LogWriter log)
            {
                if (log != null)
                {
                    _log = log["ClipboardSnapshot"];
                }

                Capture();
            }

            private void Capture()
            {
                _log?.Verbose("Creating backup of old clipboard data");

                // Only text is backed up; if there is no text, _dataType stays None and Revert
                // does nothing.
                if (Clipboard.ContainsText())
                {
                    try
                    {
                        _log?.Verbose("Clipboard contains text..");
                        _dataType = ClipboardDataType.Text;
                        _textData = Clipboard.GetText();
                        _log?.Verbose("Clipboard text backed up..");
                        // After backing up the text, the clipboard is cleared and the thread
                        // sleeps for one second, which blocks the calling thread.
                        Clipboard.Clear();
                        _log?.Verbose("Temporarily cleared clipboard text");
                        Thread.Sleep(1000);
                    }
                    catch (Exception ex)
                    {
                        // An error while capturing is logged. _dataType may already be Text at
                        // that point, in which case Revert still writes back whatever text was
                        // read.
                        _log?.Error("Error when capturing clipboard text", ex);
                    }
                }
            }
            private void Revert()
            {
                switch (_dataType)
                {
                    case ClipboardDataType.None:
                        _log?.Verbose("No data to revert..");
                        break;
                    case ClipboardDataType.Text:
                        // Tries to write the saved text back up to 5 times with 100 ms pauses and
                        // returns on the first success; only the fifth failure is logged.
                        for (var n = 1; n <= 5; n++)
                        {
                            try
                            {
                                Clipboard.SetData(DataFormats.UnicodeText, _textData);
                                _log?.Verbose(n == 1 ? "Successfully reverted clipboard data" : $"Successfully reverted old clipboard data after {n} attempts");
                                return;
                            } catch(Exception ex)
                            {
                                if (n >= 5)
                                {
                                    _log?.Error($"[{n}] : Error when reverting clipboard text", ex);
                                }
                            }

                            System.Threading.Thread.Sleep(100);
                        }
                        break;
                }

            }
            public void Dispose()
            {
                // Restores the clipboard, then drops the log writer so that later log calls become
                // no-ops.
                Revert();
                _log = null;
            }
        }


        /// <summary>
        ///     A hack to get a homebrewn auto-answer timer.
        /// </summary>
        private sealed class AutoAnswerTimer : IDisposable
        {
            /// <summary>
            /// Shared by all timers of the same CallService&lt;TParent&gt; type; it only numbers
            /// their log names.
            /// </summary>
            private static int _instanceCount;
            private readonly System.Timers.Timer _autoAnswerTimer;
            private readonly LogWriter _log;
            private readonly DateTime _startTime;
            private bool _disposed;
            private CallService<TParent> _callService;

            /// <summary>
            /// Throws ArgumentNullException when log is null, because every tick logs through the
            /// derived writer.
            /// </summary>
            public AutoAnswerTimer(LogWriter log, CallService<TParent> callService, int interval)
            {
                if (log == null) throw new ArgumentNullException(nameof(log));

                _log = log[$"AnswerTimer#{Interlocked.Increment(ref _instanceCount)}"];
                _callService = callService;
                _startTime = DateTime.Now;
                // interval is given in seconds; for example, 10 becomes 10000 ms.
                Interval = interval * 1000;

                // The timer fires every 200 ms; AutoReset is off, so each tick re-enables it by
                // hand.
                _autoAnswerTimer = new System.Timers.Timer { AutoReset = false, Interval = 200 };
                _autoAnswerTimer.Elapsed += OnAutoAnswerTimerElapsed;
                _autoAnswerTimer.Enabled = true;
            }

            private void OnAutoAnswerTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
            {
                // The service is read into a local first, because the EndReached path disposes
                // this timer through the service and sets _callService to null while this method
                // is still running.
                var callService = _callService;
                if (callService == null) return;

                // The remaining time comes from wall-clock elapsed time, not from counting ticks.
                // With Interval 10000 and 9800 ms elapsed, 200 ms remain and CountDownProgressed
                // is raised; on the next tick the remaining time is 0 or less, so EndReached is
                // raised with 0 remaining.
                var elapsed = (DateTime.Now - _startTime).TotalMilliseconds;

                var newInterval = Math.Round(Interval - elapsed);

                var args = newInterval <= 0
                    ? new AutoAnswerProgressEventArgs(AutoAnswerState.EndReached, Interval, 0)
                    : new AutoAnswerProgressEventArgs(AutoAnswerState.CountDownProgressed, Interval, newInterval);
                callService.RaiseAutoAnswerProgressEventArgs(args);

                //we are done...
                if (newInterval <= 0)
                {
                    if (_log.IsVerboseEnabled) _log.Verbose("OnAutoAnswerTimerElapsed() .. done ..");
                    // At the end the timer stays off and the service answers the active party,
                    // using the local reference taken above.
                    _autoAnswerTimer.Enabled = false;
                    callService.AnswerActiveParty();
                }
                else
                {
                    if (_log.IsVerboseEnabled) _log.Verbose($"OnAutoAnswerTimerElapsed() {newInterval} ms remaining");
                    // While time remains, the timer is re-enabled for another 200 ms tick.
                    _autoAnswerTimer.Enabled = true;
                }
            }

            /// <summary>
            /// Total countdown in milliseconds, reported in every progress event.
            /// </summary>
            public int Interval { get; }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            private void Dispose(bool disposing)
            {
                if (_disposed) return;

                if (_log.IsVerboseEnabled) _log.Verbose("Disposing auto answer timer ..");

                if (disposing)
                {
                    // Disposes the timer and cuts the link to the service, so a tick that is
                    // already running finds no service and returns.
                    _autoAnswerTimer.Dispose();
                    _callService = null;
                }

                _disposed = disposing;
            }
        }

        /// <summary>
        /// None is the default value, so a snapshot that captured nothing has nothing to revert.
        /// </summary>
        private enum ClipboardDataType
        {
            None = 0,
            Text = 1
        }


        protected override void Dispose(bool disposing)
        {
            if (_disposed) return;

            if (Log.IsVerboseEnabled) Log.Verbose("Dispose()..");

            if (disposing)
            {
                // The second-instance subscription is disposed first, so no new MakeCall requests
                // arrive while calls are being purged.
                _makeCallToken?.Dispose();

                // The listeners are cleared before the purge, so the purge's CallsCleared finds no
                // subscribers and is not delivered.
                NewCall = null;
                CallsCleared = null;
                ActiveCallChanged = null;
                ActiveCallPartyChanged = null;

                PurgeAndClearAllCalls();

                lock (_shortcodes)
                {
                    _shortcodes.Clear();
                }

                // Same detach pattern as OnStopping: read the monitor, null the field, then
                // unhook.
                var monitor = _myCallMonitor;
                _myCallMonitor = null;
                if (monitor != null)
                {
                    monitor.PropertyChanged -= CallMonitor_PropertyChangedEvent;
                }

                // The hotkey handler is removed only when a client context is still there; the
                // service is then no longer referenced by the hotkey service.
                var clientService = ClientService.ClientContext;
                if (clientService != null)
                {
                    var telephonyService = clientService.HotkeyService;
                    if (telephonyService != null) telephonyService.HotkeyDetected -= HotkeyService_HotkeyDetected;
                }
            }

            // With disposing true, later calls return at once.
            _disposed = disposing;

            base.Dispose(disposing);
        }
    }
}
