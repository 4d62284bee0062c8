/*
 * Connects the application's call handling to a headset through its COM SDK: call state changes
 * are mirrored to the headset, and headset actions come back out as HeadsetEvent. Each public
 * command packs its arguments into a state object, posts the matching Do* method to a
 * single-threaded synchronization context and blocks until it answers or the wait limit passes. A
 * timeout raises an Error health item. The Do* methods act only while IsFunctional holds; they
 * send the SDK command and keep _callIds and _callInfo in step, so the remaining calls can be
 * replayed after a terminate or resume. Initialize must succeed before any command has effect, and
 * Dispose posts a cleanup that unhooks the listeners, releases the COM objects and clears the
 * health domain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Welnolin;
using Welnolin.Threading;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Plantronics.Defenitions;
using LanbeNo.Ui.Plantronics.Events;

namespace LanbeNo.Ui.Plantronics
{
    /// <summary>
    /// Dispose is the only path in this class that releases the COM session, the listeners and the
    /// named mutex handle taken during Initialize.
    /// </summary>
    public class Plantronics : IHeadsetController, IDisposable
    {
        #region Member Variables

        /// <summary>
        /// Set only by a Dispose(true) call. Once it is set, most public methods return at once,
        /// and Initialize and IsActiveDeviceMuted return false.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Raw result of the last DoInitialize. Callers read it only through IsFunctional, which
        /// also requires HasInitialized and HasActiveDevice.
        /// </summary>
        private bool _isFunctional;

        /// <summary>
        /// Holds the named mutex this instance created in IsIntegrationAlreadyLoaded. It stays null
        /// when another holder already had the name, and Dispose closes it.
        /// </summary>
        private Mutex _globalUniqueInstanceLock;

        /// <summary>
        /// One queue shared by every Do* method and DoCleanup, so SDK commands and changes to the
        /// call tables run one at a time in posting order rather than on the callers' threads.
        /// </summary>
        private readonly SynchronizationContext _syncContext;

        /// <summary>
        /// Writer named after the health domain id. Its level is set to Verbose in the constructor,
        /// and most tracing below is guarded by IsVerboseEnabled.
        /// </summary>
        private readonly LogWriter _log;

        /// <summary>
        /// COM objects created in DoInitialize: the manager registers the session, and the session
        /// supplies the call command. DoCleanup releases them in the reverse order.
        /// </summary>
        private Interop.Plantronics.ICOMSessionManager _sessionManager;
        private Interop.Plantronics.COMSession _session;
        private Interop.Plantronics.COMCallCommand _callCommand;

        /// <summary>
        /// Stored by Initialize before the initialize work is posted. Health reports are skipped
        /// while it is null.
        /// </summary>
        private IHeadsetIntegrationContext _integrationContext;

        /// <summary>
        /// Next integer id handed to the SDK. It starts at 0 and only increases; DoCleanup clears
        /// _callIds but leaves this counter, so numbers are not handed out twice within an
        /// instance.
        /// </summary>
        private int _nextCallId;

        /// <summary>
        /// Maps the application's string call id to the integer id sent to the SDK. An entry is
        /// added on first use and stays after the call ends, so a string id seen again maps to its
        /// earlier number; only DoCleanup clears it.
        /// </summary>
        private readonly Dictionary<string,int> _callIds;

        /// <summary>
        /// Local record of each known call, keyed by string id, which ReloadFromCallInfo replays.
        /// An entry is removed by DoTerminateCall.
        /// </summary>
        private readonly Dictionary<string, HeadsetCallInfo> _callInfo;

        /// <summary>
        /// Created in DoInitialize. The device listener supplies active-device and mute state plus
        /// headset actions, and the session manager listener reports devices being added or
        /// removed.
        /// </summary>
        private SessionManagerEventsListener _sessionManagerEventListener;
        private SessionEventsListener _sessionEventsListener;
        private DeviceEventsListener _deviceEventsListener;

        #endregion

        #region Constants

        /// <summary>
        /// Serves as the health domain id, the log writer name and the synchronization context
        /// name.
        /// </summary>
        private const string PlantronicsHealthDomainId = "Plantronics";
        /// <summary>
        /// The single health item this class reports under its domain; every timeout overwrites it.
        /// </summary>
        private const string HeadsetConnectionTimeoutHealthItemId = "comstatus";

        #endregion

        /// <summary>
        /// Raised for headset actions forwarded from the device listener. Each subscriber is
        /// started through its own BeginInvoke, so handlers run asynchronously on pool threads and
        /// in no set order.
        /// </summary>
        public event EventHandler<HeadsetActionEventArgs> HeadsetEvent;

        #region Constructors

        /// <summary>
        /// Only prepares logging, the empty call tables and the single-threaded context; no SDK
        /// object exists until Initialize runs.
        /// </summary>
        public Plantronics()
        {
            _log = Platform.Current.GetLogWriter(PlantronicsHealthDomainId);
            _log.Level = Welnolin.Log.LogLevel.Verbose;

            if (_log.IsVerboseEnabled)
            { 
                _log.Verbose("Plantronics integration setup.");
            }

            _nextCallId = 0;
            _callIds = new Dictionary<string, int>();
            _callInfo = new Dictionary<string, HeadsetCallInfo>();

            _syncContext = Platform.Current.CreateSynchronizationContext(SynchronizationContextKind.SingleThreaded, PlantronicsHealthDomainId);
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Becomes true once DoInitialize has finished an attempt, whether or not it succeeded, so
        /// it does not by itself mean the SDK is usable.
        /// </summary>
        public bool HasInitialized { get; private set; }
        /// <summary>
        /// Every Do* method checks this, so commands are dropped unless initialization succeeded
        /// and a device is active. Example: after a successful Initialize with no headset
        /// connected, this stays false until a device Added event sets HasActiveDevice. The setter
        /// changes only the raw flag.
        /// </summary>
        public bool IsFunctional
        {
            get { return HasInitialized && _isFunctional && HasActiveDevice; }
            private set { _isFunctional = value; }
        }
        /// <summary>
        /// Read once in DoInitialize, then recomputed on each device state event and cleared in
        /// Dispose.
        /// </summary>
        public bool HasActiveDevice { get; private set; }

        #endregion

        #region Private Methods

        /// <summary>
        /// Does nothing for null args or when there are no subscribers. sender defaults to this
        /// instance.
        /// </summary>
        private void SendHeadsetActionEvent(HeadsetActionEventArgs e, object sender = null)
        {
            if (e == null)
                return;

            if (_log.IsVerboseEnabled)
            { 
                _log.Verbose($"Sending Headset Action Event.  Action:{e.Action} - Parameter:{e.Parameter}");
            }

            // Copying the delegate first means a concurrent change, such as DoCleanup setting
            // HeadsetEvent to null, cannot make the null check and the loop see different values.
            var handler = HeadsetEvent;

            if (handler == null)
                return;

            // Each subscriber is started on its own with an empty callback, so the raising thread
            // never waits for handlers, and one handler throwing does not keep the others from
            // being started.
            foreach (EventHandler<HeadsetActionEventArgs> subscriber in handler.GetInvocationList())
            {
                subscriber.BeginInvoke(sender ?? this, e, ar => { }, null);
            }
        }


        /// <summary>
        /// The same health item is overwritten each time: true reports Error and false reports
        /// Ok. The title is the same in both cases. This class only passes true. Only
        /// ClearDomain during cleanup removes the Failure.
        /// </summary>
        private void CommunicationWithHeadsetFailed(bool show)
        {
            const string title = "Timeout while communicating with Plantronics headset";
            HealthStatus? state = HealthStatus.Ok;

            if (show)
            {
                state = HealthStatus.Error;
            }

            var healthReport = new PlantronicsHealthReport(HeadsetConnectionTimeoutHealthItemId)
            {
                State = state.Value,
                Title = title
            };

            // Before Initialize stores a context, the report is skipped without any error.
            _integrationContext?.HealthService.SetHealthState(PlantronicsHealthDomainId, healthReport, true);
        }

        /// <summary>
        /// Returns the stable integer id for a string id and allocates the next counter value on
        /// first sight. Example: 'a' gives 0, 'b' gives 1, and 'a' again gives 0. A null callId
        /// makes the dictionary lookup throw ArgumentNullException.
        /// </summary>
        private int PlantronicsIdFromCallId(string callId)
        {
            int id; 
            if (_callIds.TryGetValue(callId, out id))
            {
                // Already have an Id for this callId.
            }
            else
            {
                // Don't have an Id for this callId
                id = _nextCallId++;
                _callIds.Add(callId, id);
            }

            if (_log.IsVerboseEnabled)
            { 
                _log.Verbose($"PlantronicsIdFromCallId('{callId}') --> {id}");
            }

            return id;
        }

        /// <summary>
        /// Returns null for an unknown id instead of throwing.
        /// </summary>
        private HeadsetCallInfo CallInfoFromCallId(string callId)
        {
            if (!_callInfo.TryGetValue(callId, out var callInfo))
                return null;

            return callInfo;
        }

        /// <summary>
        /// Reverse lookup by SDK integer id. It scans a copy of the values and returns the first
        /// match, or null when none matches.
        /// </summary>
        private HeadsetCallInfo CallInfoFromPlantronicsCallId(int plantronicsCallId)
        {
            return _callInfo.Values.ToArray().FirstOrDefault(ci => ci != null && ci.CallIdInt == plantronicsCallId);
        }

        /// <summary>
        /// Removes only the call record. The string-to-integer mapping in _callIds stays, so a
        /// later command for the same string id reuses its number.
        /// </summary>
        private void RemoveCallInfoWithCallId(string callId)
        {
            _callInfo.Remove(callId);
        }

        /// <summary>
        /// A call id that is already recorded is left as it was. Its first remote details,
        /// direction and state are kept. New entries start as Proceeding.
        /// </summary>
        private void AddCallInfo(string callId, string remoteAddress, string remoteName, bool isInbound)
        {
            var callInfo = CallInfoFromCallId(callId);
            if (callInfo == null)
            {
                // In the usual flow the SDK command sent just before has already allocated this
                // number through GetCOMCall, so this lookup returns the existing id.
                var plantronicsId = PlantronicsIdFromCallId(callId);
                callInfo = new HeadsetCallInfo(callId, plantronicsId, remoteAddress, remoteName, isInbound)
                {
                    CallState = WPSPCallState.Proceeding
                };
                _callInfo.Add(callId, callInfo);
            }
            else
            {
                // Already have an Id for this callId.
            }
        }

        /// <summary>
        /// Changes an existing record only and ignores an unknown id. A call answered or held
        /// without an earlier IncomingCall or OutgoingCall therefore gets no record to replay. A
        /// null muted keeps the current mute flag.
        /// </summary>
        private void UpdateCallInfoState(string callId, WPSPCallState state, bool? muted = null)
        {
            var callInfo = CallInfoFromCallId(callId);
            if (callInfo != null)
            {
                callInfo.CallState = state;
                if (muted.HasValue)
                {
                    callInfo.IsMuted = muted.Value;
                }
            }
        }


        /// <summary>
        /// Traces the SDK call-manager state and the local records, writing only at Verbose level
        /// apart from failures.
        /// </summary>
        private void VerboseLogCallManager()
        {
            // Reading the COM call-manager state can throw, so the read is guarded; a failure is
            // logged without skipping the local dump below.
            try
            { 
                if (_sessionManager?.CallManagerState != null &&
                    _log.IsVerboseEnabled)
                {
                    _log.Verbose("CallManagerState.HasActiveCall: " + _sessionManager.CallManagerState.HasActiveCall);
                    _log.Verbose("CallManagerState.NumberOfHoldCalls: " + _sessionManager.CallManagerState.NumberOfHoldCalls);
                }
            }
            catch (Exception exception)
            {
                _log.Error("Failed to log plantronics headset calls", exception);
            }

            // Each entry prints as the pair's default text of key and value.
            if (_log.IsVerboseEnabled && 
                _callInfo.Count > 0)
            {
                _log.Verbose($"Call Info Count:{_callInfo.Count}");
                foreach (var kvp in _callInfo)
                {
                    if ( kvp.Value != null)
                    {
                        _log.Verbose($"     {kvp}");
                    }
                }
            }
        }

        /// <summary>
        /// Replays every remaining call to the call command so the headset matches _callInfo again.
        /// Each call is first announced as incoming or outgoing, and only then answered or held,
        /// then muted. A state sent before the call is announced would refer to a call the SDK does
        /// not know. Calls still Proceeding are only announced. Does nothing when the call command
        /// is null or no calls are recorded.
        /// </summary>
        private void ReloadFromCallInfo()
        {
            if ( _callCommand == null)
                return;

            if ( _callInfo.Count > 0)
            {
                if (_log.IsVerboseEnabled)
                {
                    _log.Verbose("Reloading Calls from CallInfo!");
                }

                foreach (var kvp in _callInfo)
                {
                    if (kvp.Value == null)
                        continue;

                    // GetCOMCall maps this id through _callIds, so the replayed call keeps the
                    // integer id the SDK saw before.
                    var callId = kvp.Value.CallId;

                    if (kvp.Value.IsInbound)
                    {
                        IncomingCallToCallCommand(callId);
                    }
                    else
                    {
                        OutgoingCallToCallCommand(callId);
                    }

                    switch (kvp.Value.CallState)
                    {
                        case WPSPCallState.Connected:
                            AnsweredCallToCallCommand(callId);
                            break;
                        case WPSPCallState.Held:
                            HoldCallToCallCommand(callId);
                            break;
                    }

                    if ( kvp.Value.IsMuted)
                    {
                        MuteCallToCallCommand(callId, true);
                    }
                }

                VerboseLogCallManager();
            }
        }

        /// <summary>
        /// A missing device listener counts as no active device.
        /// </summary>
        private bool HaveActiveDevice()
        {
            if (_deviceEventsListener != null && _deviceEventsListener.HaveActiveDevice())
                return true;

            if (_log.IsVerboseEnabled)
            { 
                _log.Verbose("There are currently no active devices.");
            }

            return false;
        }

        /// <summary>
        /// Builds a fresh COM call object carrying only the mapped integer id. An unknown string id
        /// gets a new number as a side effect.
        /// </summary>
        private Interop.Plantronics.COMCall GetCOMCall(string callId)
        {
            var call = new Interop.Plantronics.COMCall();
            call.Id = PlantronicsIdFromCallId(callId);
            return call;
        }

        /// <summary>
        /// The *ToCallCommand helpers share one pattern. They send through _callCommand when it
        /// exists and the id is not blank; otherwise they log a warning plus verbose reasons.
        /// Nothing is reported back, so the Do* callers mark success even when a command was
        /// skipped.
        /// </summary>
        private void IncomingCallToCallCommand(string callId)
        {
            if (_disposed) return;

            if (_log.IsVerboseEnabled)
            { 
                _log.Verbose($"IncomingCallToCallCommand({callId})");
            }

            if (_callCommand != null && !string.IsNullOrWhiteSpace(callId))
            {
                var call = GetCOMCall(callId);
                if (_log.IsVerboseEnabled)
                { 
                    _log.Verbose($"Sending Call.Id = {call.Id}('{callId}') to _callCommand");
                }

                // The second argument is null, the ring tone is left unknown, and audio is routed
                // to the headset.
                _callCommand.IncomingCall(call, null, Interop.Plantronics.CallRingTone.RingTone_Unknown, Interop.Plantronics.CallAudioRoute.AudioRoute_ToHeadset);
            }
            else
            {
                _log.Warn("Ignoring IncomingCallToCallCommand(" + callId + ")");

                if (_callCommand == null && _log.IsVerboseEnabled)
                { 
                    _log.Verbose("      because _callCommand is NULL");
                }

                if (string.IsNullOrWhiteSpace(callId) && _log.IsVerboseEnabled)
                {
                    _log.Verbose("      because callId is IsNullOrWhiteSpace");
                }
            }
        }

        private void OutgoingCallToCallCommand(string callId)
        {
            if (_disposed) return;

            if (_log.IsVerboseEnabled)
            { 
                _log.Verbose($"OutgoingCallToCallCommand({callId})");
            }

            if (_callCommand != null && !string.IsNullOrWhiteSpace(callId))
            {
                var call = GetCOMCall(callId);
                if (_log.IsVerboseEnabled)
                { 
                    _log.Verbose($"Sending Call.Id = {call.Id}('{callId}') to _callCommand");
                }

                // As for incoming calls, the second argument is null and audio is routed to the
                // headset.
                _callCommand.OutgoingCall(call, null, Interop.Plantronics.CallAudioRoute.AudioRoute_ToHeadset);
            }
            else
            {
                _log.Warn("Ignoring OutgoingCallToCallCommand(" + callId + ")");

                if (_callCommand == null && _log.IsVerboseEnabled)
                { 
                    _log.Verbose("      because _callCommand is NULL");
                }

                if (string.IsNullOrWhiteSpace(callId) && _log.IsVerboseEnabled)
                {
                    _log.Verbose("      because callId is IsNullOrWhiteSpace");
                }
            }
        }

        /// <summary>
        /// Used by DoAnsweredCall, and by ReloadFromCallInfo for calls recorded as Connected.
        /// </summary>
        private void AnsweredCallToCallCommand(string callId) 
        { 
            if (_log.IsVerboseEnabled)
            { 
                _log.Verbose($"AnsweredCallToCallCommand({callId})");
            }

            if (_callCommand != null && !string.IsNullOrWhiteSpace(callId))
            {
                var call = GetCOMCall(callId);
                if (_log.IsVerboseEnabled)
                { 
                    _log.Verbose($"Sending Call.Id = {call.Id}('{callId}') to _callCommand");
                }

                _callCommand.AnsweredCall(call);
            }
            else
            {
                _log.Warn("Ignoring AnsweredCallToCallCommand(" + callId + ")");

                if (_callCommand == null && _log.IsVerboseEnabled)
                { 
                    _log.Verbose("      because _callCommand is NULL");
                }

                if (string.IsNullOrWhiteSpace(callId) && _log.IsVerboseEnabled)
                {
                    _log.Verbose("      because callId is IsNullOrWhiteSpace");
                }
            }
        }

        /// <summary>
        /// Only tells the SDK; DoTerminateCall removes the local record.
        /// </summary>
        private void TerminateCallToCallCommand(string callId)
        {
            if (_disposed) return;

            if (_log.IsVerboseEnabled)
            { 
                _log.Verbose($"TerminateCallToCallCommand({callId})");
            }

            if (_callCommand != null && !string.IsNullOrWhiteSpace(callId))
            {
                var call = GetCOMCall(callId);
                if (_log.IsVerboseEnabled)
                { 
                    _log.Verbose($"Sending Call.Id = {call.Id}('{callId}') to _callCommand");
                }

                _callCommand.TerminateCall(call);
            }
            else
            {
                _log.Warn("Ignoring TerminateCallToCallCommand(" + callId + ")");

                if (_callCommand == null && _log.IsVerboseEnabled)
                { 
                    _log.Verbose("      because _callCommand is NULL");
                }

                if (string.IsNullOrWhiteSpace(callId) && _log.IsVerboseEnabled)
                {
                    _log.Verbose("      because callId is IsNullOrWhiteSpace");
                }
            }
        }

        /// <summary>
        /// Sends the mute flag as given. DoMuteCall, not this method, updates the local IsMuted.
        /// </summary>
        private void MuteCallToCallCommand(string callId, bool mute)
        {
            if (_disposed) return;

            if (_log.IsVerboseEnabled)
            { 
                _log.Verbose($"MuteCallToCallCommand({callId}, Mute:{mute})");
            }

            if (_callCommand != null && !string.IsNullOrWhiteSpace(callId))
            {
                var call = GetCOMCall(callId);
                if (_log.IsVerboseEnabled)
                { 
                    _log.Verbose($"Sending Call.Id = {call.Id}('{callId}') to _callCommand");
                }

                _callCommand.MuteCall(call, mute);
            }
            else
            {
                _log.Warn($"Ignoring MuteCallToCallCommand({callId}, Mute:{mute})");

                if (_callCommand == null && _log.IsVerboseEnabled)
                { 
                    _log.Verbose("      because _callCommand is NULL");
                }

                if (string.IsNullOrWhiteSpace(callId) && _log.IsVerboseEnabled)
                {
                    _log.Verbose("      because callId is IsNullOrWhiteSpace");
                }
            }
        }

        /// <summary>
        /// Used for HoldCall and when replaying calls recorded as Held.
        /// </summary>
        private void HoldCallToCallCommand(string callId)
        {
            if (_disposed) return;

            if (_log.IsVerboseEnabled)
            { 
                _log.Verbose($"HoldCallToCallCommand({callId})");
            }

            if (_callCommand != null && !string.IsNullOrWhiteSpace(callId))
            {
                var call = GetCOMCall(callId);
                if (_log.IsVerboseEnabled)
                { 
                    _log.Verbose($"Sending Call.Id = {call.Id}('{callId}') to _callCommand");
                }

                _callCommand.HoldCall(call);
            }
            else
            {
                _log.Warn("Ignoring HoldCallToCallCommand(" + callId + ")");

                if (_callCommand == null && _log.IsVerboseEnabled)
                { 
                    _log.Verbose("      because _callCommand is NULL");
                }

                if (string.IsNullOrWhiteSpace(callId) && _log.IsVerboseEnabled)
                {
                    _log.Verbose("      because callId is IsNullOrWhiteSpace");
                }
            }
        }

        /// <summary>
        /// Called from DoResumeCall. The replay that follows sends the resumed call again as
        /// answered.
        /// </summary>
        private void ResumeCallToCallCommand(string callId)
        {
            if (_disposed) return;

            if (_log.IsVerboseEnabled)
            { 
                _log.Verbose($"ResumeCallToCallCommand({callId})");
            }

            if (_callCommand != null && !string.IsNullOrWhiteSpace(callId))
            {
                var call = GetCOMCall(callId);
                if (_log.IsVerboseEnabled)
                { 
                    _log.Verbose($"Sending Call.Id = {call.Id}('{callId}') to _callCommand");
                }

                _callCommand.ResumeCall(call);
            }
            else
            {
                _log.Warn("Ignoring ResumeCallToCallCommand(" + callId + ")");

                if (_callCommand == null && _log.IsVerboseEnabled)
                { 
                    _log.Verbose("      because _callCommand is NULL");
                }

                if (string.IsNullOrWhiteSpace(callId) && _log.IsVerboseEnabled)
                {
                    _log.Verbose("      because callId is IsNullOrWhiteSpace");
                }
            }
        }

        /// <summary>
        /// Sends InsertCall with null as the second argument.
        /// </summary>
        private void InsertCallToCallCommand(string callId)
        {
            if (_disposed) return;

            if (_log.IsVerboseEnabled)
            { 
                _log.Verbose($"InsertCallToCallCommand({callId})");
            }

            if (_callCommand != null && !string.IsNullOrWhiteSpace(callId))
            {
                var call = GetCOMCall(callId);
                if (_log.IsVerboseEnabled)
                { 
                    _log.Verbose($"Sending Call.Id = {call.Id}('{callId}') to _callCommand");
                }

                _callCommand.InsertCall(call, null);
            }
            else
            {
                _log.Warn("Ignoring InsertCallToCallCommand(" + callId + ")");

                if (_callCommand == null && _log.IsVerboseEnabled)
                { 
                    _log.Verbose("      because _callCommand is NULL");
                }

                if (string.IsNullOrWhiteSpace(callId) && _log.IsVerboseEnabled)
                {
                    _log.Verbose("      because callId is IsNullOrWhiteSpace");
                }
            }
        }

        /// <summary>
        /// Reading this property has a side effect: it tries to create and own the named mutex, and
        /// keeps the mutex only when this read created it. Any exception counts as already loaded.
        /// </summary>
        private bool IsIntegrationAlreadyLoaded
        {
            get
            {
                try
                {
                    var theMutex = new Mutex(true, "GLOBAL_PLANTRONICS_LOCK", out var created);
                    // created is false whenever a handle to the name is already open, including
                    // one this instance holds from an earlier read, so a second Initialize on the
                    // same instance also returns false.
                    if (created)
                    {
                        _globalUniqueInstanceLock = theMutex;
                        return false;
                    }
                }
                catch (Exception exception)
                {
                    _log.Error("Error when creating named mutex GLOBAL_PLANTRONICS_LOCK", exception);
                }

                return true;
            }
        }

        #endregion

        #region IHeadsetController implementation

        /// <summary>
        /// Blocks the caller until DoInitialize reports or the wait of 10 expires. Returns false at
        /// once when disposed or when the mutex already exists.
        /// </summary>
        public bool Initialize(IHeadsetIntegrationContext integrationContext)
        {
            if (_disposed) return false;

            if (IsIntegrationAlreadyLoaded)
            {
                _log.Info("Unable to initialize integration since it has already been locked by another application instance.");
                return false;
            }

            _integrationContext = integrationContext;

            // Register the domain, it is necessary that the domain exists before the integration starts modifying
            integrationContext.HealthService.PreRegisterDomain(PlantronicsHealthDomainId, PlantronicsHealthDomainId);

            // The state object is shared with the posted callback, which fills in Success.
            var doInit = new InitializerState();
            _syncContext.Post(DoInitialize, doInit);
            // On timeout the posted work is not cancelled; it may still finish later and set the
            // flags after this method has returned.
            if (doInit.WaitForResponse(10))
            {
                if (doInit.Success)
                {
                    _log.Info("Successfully initialized Plantronics headset");
                }
                else
                {
                    _log.Warn("Failed to initialize Plantronics headset");
                }
            }
            else
            {
                _log.Warn("Timeout while initializing Plantronics headset");
                CommunicationWithHeadsetFailed(true);
            }
            // After a timeout this returns whatever Success holds at that moment.
            return doInit.Success;
        }

        /// <summary>
        /// Runs on the synchronization context. HasInitialized ends true on every exit, failures
        /// included, so it only marks that an attempt finished; success is carried by IsFunctional
        /// and initState.Success.
        /// </summary>
        private void DoInitialize(object state)
        {
            var initState = (InitializerState) state;

            HasInitialized = false;
            IsFunctional = false;

            if (_log.IsVerboseEnabled)
            { 
                _log.Verbose("Plantronics integration initializing.");
            }

            try
            {
                // Creating the COM object throws when its class cannot be created, and that case
                // lands in the catch below.
                _sessionManager = new Interop.Plantronics.COMSessionManager();
                if (_sessionManager == null)
                {
                    if (_log.IsVerboseEnabled)
                    { 
                        _log.Verbose("Failed initiate Plantronics COMSessionManager");
                    }
                    HasInitialized = true;
                    initState.Success = false;

                    return;
                }

                // Registers under a fixed application name. A null session stops initialization
                // before any call command exists.
                _sessionManager.Register("Welnolin LanbeNo", out _session);

                if (_session == null)
                {
                    if (_log.IsVerboseEnabled)
                    { 
                        _log.Verbose("Failed to register Plantronics session");
                    }

                    HasInitialized = true;
                    initState.Success = false;

                    return;
                }

                // Every later command to the headset goes through this object.
                _callCommand = _session.GetCallCommand();

                // Common device state/call/actions events for the session
                _sessionEventsListener = new SessionEventsListener(_session, _log);

                // Device specific events
                _deviceEventsListener = new DeviceEventsListener(_session, _log);
                // HasActiveDevice is read once here; after this, only device Added and Removed
                // events update it.
                if (_deviceEventsListener != null )
                {
                    _deviceEventsListener.HeadsetEvent += OnDeviceEventsListenerHeadsetEvent;

                    // Load current active device
                    HasActiveDevice = _deviceEventsListener.HaveActiveDevice();
                }

                // Lifetime/pick-up events for the session manager
                _sessionManagerEventListener = new SessionManagerEventsListener(_sessionManager, _log);
                // This subscription keeps HasActiveDevice current after initialization.
                _sessionManagerEventListener.DeviceStateEvents += OnSessionManagerDeviceStateChanged;

                _log.Info("Plantronics integration successfully initialized");
                // The flags are set last, so IsFunctional stays false if any earlier step throws.
                HasInitialized = true;
                IsFunctional = true;

                initState.Success = true;
            }
            catch (Exception exception)
            {
                _log.Error("Exception when initializing Plantronics. This may because Spokes SDK Runtime is not installed.", exception);

                // The references are dropped so that later *ToCallCommand calls find no call
                // command and log a warning instead of calling the SDK.
                _deviceEventsListener = null;
                _callCommand = null;
                _session = null;
                _sessionManager = null;
                _deviceEventsListener = null;

                HasInitialized = true;
                initState.Success = false;
            }
        }

        /// <summary>
        /// Returns true only when the context answered in time and the listener reported muted. A
        /// timeout, a failure and a not-muted device all give false, and a timeout also raises the
        /// health Error.
        /// </summary>
        public bool IsActiveDeviceMuted()
        {
            if (_disposed) return false;

            var doIs = new IsActiveDeviceMutedState();
            _syncContext.Post(DoIsActiveDeviceMuted, doIs);
            if ( doIs.WaitForResponse(5) )
            {
                if ( doIs.Success )
                {
                    _log.Info("Successfully signaled IsActiveDeviceMuted");
                    return true;
                }
                else
                {
                    _log.Info("Either failed or got NotMuted as response");
                    return false;
                }
            }
            else
            {
                if (_log.IsVerboseEnabled)
                { 
                    _log.Verbose("Timeout while waiting for response from IsActiveDeviceMuted");
                }
                CommunicationWithHeadsetFailed(true);
            }

            return false;
        }

        private void DoIsActiveDeviceMuted(object state)
        {
            var isActiveDeviceMuted = (IsActiveDeviceMutedState) state;

            // The device is not queried while the integration is not functional.
            if (!IsFunctional || _deviceEventsListener == null)
            {
                isActiveDeviceMuted.Success = false;
                return;
            }

            try 
            { 
                // Any exception from the listener is read as not muted.
                isActiveDeviceMuted.Success = _deviceEventsListener.IsActiveDeviceMuted();
            }
            catch (Exception)
            {
                isActiveDeviceMuted.Success = false;
            }
        }

        /// <summary>
        /// Returns nothing; the outcome is only logged, and a timeout marks the health item as
        /// Error.
        /// </summary>
        public void IncomingCall(string callId, string remoteAddress, string remoteName)
        {
            if (_disposed) return;

            var doIncoming = new IncomingCallState
            {
                CallId = callId,
                RemoteAddress = remoteAddress,
                RemoteName = remoteName
            };

            _syncContext.Post(DoIncomingCall, doIncoming);
            if (doIncoming.WaitForResponse(5))
            {
                if (doIncoming.Success)
                {
                    _log.Info("Successfully signalled incoming call state for: " + callId + ", RemoteAddress: " + remoteAddress + ", RemoteName: " + remoteName);
                }
                else
                {
                    _log.Warn("Failed to signal incoming call state for: " + callId + ", RemoteAddress: " + remoteAddress + ", RemoteName: " + remoteName);
                }
            }
            else
            {
                _log.Warn("Timeout while signalling Incoming call for: CallId: " + callId + ", RemoteAddress: " + remoteAddress + ", RemoteName: " + remoteName);
                CommunicationWithHeadsetFailed(true);
            }
        }

        /// <summary>
        /// Posted by IncomingCall. It casts state to IncomingCallState, so any other object throws
        /// InvalidCastException.
        /// </summary>
        public void DoIncomingCall(object state)
        {
            var incomingCallState = (IncomingCallState)state;
            var callId = incomingCallState.CallId;
            var remoteAddress = incomingCallState.RemoteAddress;
            var remoteName = incomingCallState.RemoteName;

            if (_log.IsVerboseEnabled)
            { 
                _log.Verbose($"IncomingCall('{callId}', Remote Address:'{remoteAddress}', Remote Name:'{remoteName}')");
            }

            if (IsFunctional)
            {
                // The SDK is told first, which also allocates the integer id. The local record is
                // added afterwards, starting as Proceeding.
                IncomingCallToCallCommand(callId);
                AddCallInfo(callId, remoteAddress, remoteName, true);
                VerboseLogCallManager();
                incomingCallState.Success = true;
            }
            else
            {
                if (_log.IsVerboseEnabled)
                { 
                    _log.Verbose($"Ignoring IncomingCall('{callId}', Remote Address:'{remoteAddress}', Remote Name:'{remoteName}') because ISFunctional = false");
                }
                incomingCallState.Success = false;
            }
        }

        public void OutgoingCall(string callId, string remoteAddress, string remoteName)
        {
            if (_disposed) return;

            var doOutgoing = new OutgoingCallState
            {
                CallId = callId,
                RemoteAddress = remoteAddress,
                RemoteName = remoteName
            };
            _syncContext.Post(DoOutgoingCall, doOutgoing);
            if (doOutgoing.WaitForResponse(5))
            {
                if (doOutgoing.Success)
                {
                    _log.Info("Successfully signalled outgoing call for: CallId: " + callId + ", remoteAddress: " + remoteAddress + ", remoteName: " + remoteName);
                }
                else
                {
                    _log.Warn("Failed to signal outgoing call for: " + callId +  ", RemoteAddress: " + remoteAddress + ", RemoteName: " + remoteName);
                }
            }
            else
            {
                _log.Warn("Timeout while signalling outgoingcall for: CallId: " + callId + ", remoteAddress: " + remoteAddress + ", remoteName: " + remoteName);
                CommunicationWithHeadsetFailed(true);
            }
        }

        /// <summary>
        /// Works like DoIncomingCall but sends OutgoingCall and records the call as outbound, which
        /// decides how ReloadFromCallInfo announces it again.
        /// </summary>
        private void DoOutgoingCall(object state)
        {
            var outgoingCallState = (OutgoingCallState)state;
            var callId = outgoingCallState.CallId;
            var remoteAddress = outgoingCallState.RemoteAddress;
            var remoteName = outgoingCallState.RemoteName;

            if (_log.IsVerboseEnabled)
            { 
                _log.Verbose($"OutgoingCall('{callId}', Remote Address:'{remoteAddress}', Remote Name:'{remoteName}')");
            }

            if (IsFunctional)
            {
                OutgoingCallToCallCommand(callId);
                AddCallInfo(callId, remoteAddress, remoteName, false);
                VerboseLogCallManager();
                outgoingCallState.Success = true;
            }
            else
            {
                if (_log.IsVerboseEnabled)
                { 
                    _log.Verbose($"Ignoring OutgoingCall('{callId}', Remote Address:'{remoteAddress}', Remote Name:'{remoteName}') because ISFunctional = false");
                }
                outgoingCallState.Success = false;
            }
        }

        /// <summary>
        /// Success is logged only at Verbose level here, while the other commands log it at Info.
        /// </summary>
        public void AnsweredCall(string callId)
        {
            if (_disposed) return;
            
            var doAnswered = new AnsweredCallState
            {
                CallId = callId
            };
            _syncContext.Post(DoAnsweredCall, doAnswered);
            if (doAnswered.WaitForResponse(5))
            {
                if (doAnswered.Success)
                {
                    if (_log.IsVerboseEnabled)
                    {
                        _log.Verbose( "Successfully signalled AnsweredCall for: CallId " + callId);
                    }
                }
                else
                {
                    _log.Warn("Failed to signal AnsweredCall for:  CallId " + callId);
                }
            }
            else
            {
                _log.Warn("Timout while signalling AnsweredCall for: CallId " + callId);
                CommunicationWithHeadsetFailed(true);
            }
        }

        private void DoAnsweredCall(object state)
        {
            var answeredState = (AnsweredCallState)state;
            var callId = answeredState.CallId;

            if (_log.IsVerboseEnabled)
            { 
                _log.Verbose($"AnsweredCall({callId})");
            }

            if (IsFunctional)
            {
                AnsweredCallToCallCommand(callId);
                // Marks the record Connected so a later replay answers it again.
                // UpdateCallInfoState ignores an unknown id.
                UpdateCallInfoState(callId, WPSPCallState.Connected);
                VerboseLogCallManager();
                answeredState.Success = true;
            }
            else
            {
                if (_log.IsVerboseEnabled)
                { 
                    _log.Verbose($"Ignoring AnsweredCall('{callId}') because ISFunctional = false");
                }

                answeredState.Success = false;
            }
        }

        /// <summary>
        /// Same post-and-wait pattern as the other commands; a timeout marks the health item as
        /// Error.
        /// </summary>
        public void TerminateCall(string callId)
        {
            if (_disposed) return;

            var doTerminate = new TerminateCallState
            {
                CallId = callId
            };
            _syncContext.Post(DoTerminateCall, doTerminate);
            if (doTerminate.WaitForResponse(5))
            {
                if (doTerminate.Success)
                {
                    _log.Info("Successfully signalled TerminateCall for: CallId " + callId );
                }
                else
                {
                    _log.Warn("Failed to signal TerminateCall for: CallId " + callId);
                }
            }
            else
            {
                _log.Warn("Timeout while signalling TerminateCall for: CallId " + callId);
                CommunicationWithHeadsetFailed(true);
            }
        }

        private void DoTerminateCall(object state)
        {
            var terminateCallState = (TerminateCallState) state;

            var callId = terminateCallState.CallId;

            if (_log.IsVerboseEnabled)
            { 
                _log.Verbose($"TerminateCall({callId})");
            }

            if (IsFunctional)
            {
                TerminateCallToCallCommand(callId);
                // The record is removed before the replay so the ended call is not announced
                // again.
                RemoveCallInfoWithCallId(callId);
                VerboseLogCallManager();
                // Replays every remaining call. Example: with A Connected and B Held, ending A
                // re-sends B as incoming or outgoing, then as held.
                ReloadFromCallInfo();
                terminateCallState.Success = true;
            }
            else
            {
                if (_log.IsVerboseEnabled)
                { 
                    _log.Verbose($"Ignoring TerminateCall('{callId}') because ISFunctional = false");
                }
                terminateCallState.Success = false;
            }
        }

        /// <summary>
        /// mute true mutes and false unmutes; DoMuteCall stores the new flag in the call record.
        /// </summary>
        public void MuteCall(string callId, bool mute)
        {
            if (_disposed) return;

            var doMute = new MuteCallState
            {
                CallId = callId,
                Mute = mute
            };
            _syncContext.Post(DoMuteCall, doMute);
            if (doMute.WaitForResponse(5))
            {
                if (doMute.Success)
                {
                    _log.Info($"Changed mute state for: CallId: {callId}, Mute -> {mute}");
                }
                else
                {
                    _log.Warn($"Failed to change mute state for: CallId: {callId}, Mute -> {mute}");
                }
            }
            else
            {
                _log.Warn($"Timeout while trying to change mute state for: CallId: {callId}, Mute -> {mute}");
                CommunicationWithHeadsetFailed(true);
            }
        }

        private void DoMuteCall(object state)
        {
            var muteState = (MuteCallState) state;
            var callId = muteState.CallId;
            var mute = muteState.Mute;

            if (_log.IsVerboseEnabled)
            { 
                _log.Verbose($"MuteCall({callId}, Mute:{mute})");
            }

            if (IsFunctional)
            {
                MuteCallToCallCommand(callId, mute);
                // Muting or unmuting always records the call as Connected, so muting a held call
                // changes its recorded state from Held to Connected.
                UpdateCallInfoState(callId, WPSPCallState.Connected, mute);
                VerboseLogCallManager();
                muteState.Success = true;
            }
            else
            {
                if (_log.IsVerboseEnabled)
                { 
                    _log.Verbose($"Ignoring MuteCall('{callId}', Mute:{mute}) because ISFunctional = false");
                }
                muteState.Success = false;
            }
        }

        /// <summary>
        /// Same post-and-wait pattern; a timeout marks the health item as Error.
        /// </summary>
        public void HoldCall(string callId)
        {
            if (_disposed) return;

            var doHold = new HoldCallState
            {
                CallId = callId
            };
            _syncContext.Post(DoHoldCall, doHold);
            if (doHold.WaitForResponse(5))
            {
                if (doHold.Success)
                {
                    _log.Info("Successfully signalled HoldCall for: " + callId );
                }
                else
                {
                    _log.Warn("Failed to signal HoldCall for: " + callId  );
                }
            }
            else
            {
                _log.Warn("Timeout while signalling HoldCall for: " + callId );
                CommunicationWithHeadsetFailed(true);
            }
        }

        private void DoHoldCall(object state)
        {
            var holdCallState = (HoldCallState)state;
            var callId = holdCallState.CallId;

            if (_log.IsVerboseEnabled)
            { 
                _log.Verbose($"HoldCall({callId})");
            }

            if (IsFunctional)
            {
                HoldCallToCallCommand(callId);
                // Recorded as Held so that a replay after another call ends holds this call again.
                UpdateCallInfoState(callId, WPSPCallState.Held);
                VerboseLogCallManager();
                holdCallState.Success = true;
            }
            else
            {
                if (_log.IsVerboseEnabled)
                { 
                    _log.Verbose($"Ignoring HoldCall('{callId}') because ISFunctional = false");
                }
                holdCallState.Success = false;
            }
        }

        /// <summary>
        /// Same post-and-wait pattern; a timeout marks the health item as Error.
        /// </summary>
        public void ResumeCall(string callId)
        {
            if (_disposed) return;

            var doResume = new ResumeCallState
            {
                CallId = callId
            };
            _syncContext.Post(DoResumeCall, doResume);
            if (doResume.WaitForResponse(5))
            {
                if (doResume.Success)
                {
                    _log.Info("Successfully signalled ResumeCall for: " + callId);
                }
                else
                {
                    _log.Warn("Failed to signal ResumeCall for: " + callId);
                }
            }
            else
            {
                _log.Warn("Timeout while signalling ResumeCall for: " + callId);
                CommunicationWithHeadsetFailed(true);
            }
        }

        private void DoResumeCall(object state)
        {
            var resumeCall = (ResumeCallState) state;
            var callId = resumeCall.CallId;

            if (_log.IsVerboseEnabled)
            { 
                _log.Verbose($"ResumeCall({callId})");
            }

            if (IsFunctional)
            {
                ResumeCallToCallCommand(callId);
                UpdateCallInfoState(callId, WPSPCallState.Connected);
                VerboseLogCallManager();
                // The replay announces every call again, so the resumed call is sent again as
                // answered and the held calls as held.
                ReloadFromCallInfo();
                resumeCall.Success = true;
            }
            else
            {
                if (_log.IsVerboseEnabled)
                { 
                    _log.Verbose($"Ignoring ResumeCall('{callId}') because ISFunctional = false");
                }
                resumeCall.Success = false;
            }
        }

        /// <summary>
        /// No headset action follows log on or log off; the interface calls are accepted and
        /// ignored.
        /// </summary>
        public void LoggedOn()
        {
        }

        public void LoggedOff()
        {
        }

        public void StartSoundPlayback()
        {
            // Plantronics doesn't seem to have a way to do this
        }

        public void StopSoundPlayback()
        {
            // Plantronics doesn't seem to have a way to do this
        }

        #endregion

        #region Event Handler Methods

        /// <summary>
        /// Keeps HasActiveDevice in step with devices being added or removed. Events are ignored
        /// once cleanup has cleared the device listener.
        /// </summary>
        private void OnSessionManagerDeviceStateChanged(object sender, PlantronicsDeviceStateEventArgs e)
        {
            if (_deviceEventsListener == null || e == null)
                return;

            switch (e.State)
            {
                case PlantronicsDeviceState.Added:
                    _deviceEventsListener.LoadActiveDevice();
                    break;
                case PlantronicsDeviceState.Removed:
                    _deviceEventsListener.UnloadActiveDevice();
                    break;
            }

            // Recomputed after every event, including states other than Added or Removed.
            HasActiveDevice = _deviceEventsListener.HaveActiveDevice();
        }

        /// <summary>
        /// Forwarding with no sender means subscribers receive this instance as sender, not the
        /// listener.
        /// </summary>
        private void OnDeviceEventsListenerHeadsetEvent(object sender, HeadsetActionEventArgs ev)
        {
            SendHeadsetActionEvent(ev);
        }

        #endregion

        #region IDisposable implementation

        /// <summary>
        /// Runs the disposing path once, then suppresses finalization.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs on the synchronization context, so it is queued behind any command already posted.
        /// Each step has its own try, so one failure does not skip the rest.
        /// </summary>
        private void DoCleanup(object state)
        {
            // Each clean-up action is an atomic unit

            var cleanup = (InitializerState) state;

            try
            { 
                try
                {
                    // Dispose the Device manager; this will previously dispose all Devices.
                    var deviceEventsListener = _deviceEventsListener;
                    // The field is cleared before disposing, so other code reading it sees null
                    // rather than a disposed listener. The handler is removed first, so the
                    // listener no longer forwards actions to this instance.
                    _deviceEventsListener = null;
                    if (deviceEventsListener != null)
                    {
                        deviceEventsListener.HeadsetEvent -= OnDeviceEventsListenerHeadsetEvent;
                        deviceEventsListener.Dispose();
                    }
                }
                catch (Exception err)
                {
                    _log.Error("Error while unloading device events listener", err);
                }

                try
                { 
                    var sessionEventsListener = _sessionEventsListener;
                    _sessionEventsListener = null;
                    if (sessionEventsListener != null)
                    {
                        sessionEventsListener.Dispose();
                    }
                }
                catch (Exception err)
                {
                    _log.Error("Error while unloading session events listener", err);
                }

                try
                {
                    var sessionManagerEventsListener = _sessionManagerEventListener;
                    _sessionManagerEventListener = null;
                    if (sessionManagerEventsListener != null)
                    {
                        sessionManagerEventsListener.DeviceStateEvents -= OnSessionManagerDeviceStateChanged;
                        sessionManagerEventsListener.Dispose();
                    }
                }
                catch (Exception err)
                {
                    _log.Error("Error while unloading session manager events listener", err);
                }

                // Both tables are emptied, but _nextCallId keeps counting.
                _callIds.Clear();
                _callInfo.Clear();

                // Drops every subscriber, so events raised later find no handler.
                HeadsetEvent = null;

                try
                {
                    // Released before the session that supplied it; the COM objects are released
                    // in the reverse order of their creation.
                    var callCommand = _callCommand;
                    _callCommand = null;

                    if (callCommand != null)
                        Marshal.ReleaseComObject(callCommand);
                }
                catch (Exception err)
                { 
                    _log.Error("Error while unloading callCommand", err);
                }

                var sessionManager = _sessionManager;
                _sessionManager = null;
                var session = _session;
                _session = null;

                try
                { 
                    // The session is unregistered from the manager, then on itself, before its COM
                    // reference is released.
                    if (session != null && sessionManager != null)
                        sessionManager.Unregister(session);

                    if (session != null)
                    { 
                        session.Unregister();
                        Marshal.ReleaseComObject(session);
                    }
                }
                catch (Exception err)
                { 
                    _log.Error("Error while unloading active session", err);
                }

                try
                { 
                    // The manager is released last, after every object obtained from it.
                    if (sessionManager != null)
                    { 
                        Marshal.ReleaseComObject(sessionManager);
                    }
                }
                catch (Exception err)
                {
                    _log.Error("Error while unloading session manager", err);
                }

                // Removes the domain's health items, including any timeout Error.
                _integrationContext?.HealthService.ClearDomain(PlantronicsHealthDomainId);
            }
            finally
            { 
                // Set in finally, so the waiting Dispose sees success even when a step failed;
                // failures appear only in the error log.
                cleanup.Success = true;
            }
        }

        /// <summary>
        /// With disposing true, this clears the flags, closes the mutex handle and waits for
        /// DoCleanup on the context.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;

            if (disposing)
            { 
                // The flags are cleared before cleanup is posted, so any Do* method still queued
                // ahead of it finds IsFunctional false and skips the SDK.
                IsFunctional = false;
                HasInitialized = false;
                HasActiveDevice = false;

                // Null when this instance never created the mutex. Closing the handle lets a later
                // instance create the name afresh once no other handle is open.
                _globalUniqueInstanceLock?.Dispose();

                try
                { 
                    var doDispose = new InitializerState();
                    // Waits with the same limit as Initialize; on timeout the cleanup still runs
                    // later on the context.
                    _syncContext.Post(DoCleanup, doDispose);
                    if (doDispose.WaitForResponse(10))
                    {
                        if (doDispose.Success)
                        {
                            _log.Info("Successfully unloaded Plantronics headset");
                        }
                        else
                        {
                            _log.Warn("Failed to unload Plantronics headset");
                        }
                    }
                    else
                    {
                        _log.Warn("Timeout while unloading Plantronics headset");
                    }
                }
                catch (Exception)
                {
                    _log.Error("Error while disposing Plantronics headset");
                }
            }
            // Only a disposing call sets the flag; after that, the public calls return at once.
            _disposed = disposing;
        }

        #endregion
    }
}
