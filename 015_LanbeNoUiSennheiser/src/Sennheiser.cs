/*
 * Connects the softphone's call control to the Sennheiser SDK. DoInitialize finds an installed SDK
 * through the registry, checks its version against _builtFor, then creates one SdkSession and
 * connects to it with retries. The Do* overrides record each softphone call in _knownCalls, map
 * its id to a numeric text id for the SDK in _callIds, and send the matching request. Headset
 * events come back through EventReceived, are mapped back to the softphone id, update the cached
 * call state and are raised as HeadsetActionEvents. _knownCalls and _callIds are guarded by _lock,
 * while _knownHeadsets is guarded by locking the list itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Welnolin;
using Microsoft.Win32;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Sennheiser.Definitions;
using LanbeNo.Ui.Sennheiser.Events;
using LanbeNo.Ui.Sennheiser.Packages;
using LanbeNo.Ui.Sennheiser.Packages.Acknowledge;
using LanbeNo.Ui.Sennheiser.Packages.Events;
using LanbeNo.Ui.Sennheiser.Packages.Request;
using LanbeNo.Ui.Sennheiser.Packages.Response;
using LanbeNo.Ui.Sennheiser.Resources;
using LanbeNo.Ui.Sennheiser.Sdk;

namespace LanbeNo.Ui.Sennheiser {
    /// <summary>
    /// Every Do* override and DoCleanup in this class completes its state object inside a finally
    /// block, so the waiting caller is released even when the body throws.
    /// </summary>
    public sealed class Sennheiser : HeadsetControllerBase {
        #region Constants

        /// <summary>
        /// Sent as SfName in the establish-connection request that follows a SocketConnected event,
        /// so the SDK lists the softphone under this name.
        /// </summary>
        private const string softphoneName = "LanbeNo";
        /// <summary>
        /// Serves as both title and id of this controller's health domain, and names the domain
        /// that DoCleanup clears.
        /// </summary>
        private const string SennheiserHealthDomainId = "Sennheiser";
        /// <summary>
        /// Each health item id below is reported by a single place: the headset id by
        /// ValidateKnownDevicesHealth, the version id by DoInitialize, and the other three by their
        /// matching Validate* method.
        /// </summary>
        private const string HasActiveHeadsetItemId = "hasActiveHeadset";

        private const string ToOldVersionInstalled = "sdkVersionOld";
        private const string ProcessRunningItemId = "sdkProcessRunning";
        private const string SdkSocketConnectedItemId = "sdkSocketConnected";
        private const string SdkEstablishedConnectionItemId = "sdkEstablished";

        #endregion

        #region private members

        // Lock to use when accessing any implementation level cache.
        private readonly object _lock = new object();
        /// <summary>
        /// Keyed by the softphone's call id. AddCall adds entries in Ringing state, and they are
        /// removed on terminate, on CallEnded or on InCallRejected. Guard with _lock.
        /// </summary>
        private readonly Dictionary<string, HeadsetCallInfo> _knownCalls = new Dictionary<string, HeadsetCallInfo>();
        /// <summary>
        /// Maps softphone call id to the numeric text id sent to the SDK. Lookups by SDK id scan
        /// the values, so that direction costs time in proportion to the number of mapped calls.
        /// Guard with _lock.
        /// </summary>
        private readonly Dictionary<string, string> _callIds = new Dictionary<string, string>();
        /// <summary>
        /// Headsets reported as connected by the SDK. This list is locked on itself rather than on
        /// _lock, and DoIsActiveDeviceMuted takes _lock while holding it.
        /// </summary>
        private readonly List<HeadsetInformation> _knownHeadsets = new List<HeadsetInformation>();

        // Specifies whereto the Sennheiser SDK has added itself and keeps it configuration information.
        private readonly IList<string> _sdkRegistryLocations = new List<string> {
                                                                                    @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Sennheiser Communications\Sennheiser SDK\Configs",
                                                                                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Sennheiser Communications\Sennheiser SDK\Configs",
                                                                                    @"HKEY_CURRENT_USER\SOFTWARE\WOW6432Node\Sennheiser Communications\Sennheiser SDK\Configs",
                                                                                    @"HKEY_CURRENT_USER\SOFTWARE\Sennheiser Communications\Sennheiser SDK\Configs",
                                                                                    @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Sennheiser Communications\Sennheiser Softphone SDK\Configs",
                                                                                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Sennheiser Communications\Sennheiser Softphone SDK\Configs",
                                                                                    @"HKEY_CURRENT_USER\SOFTWARE\WOW6432Node\Sennheiser Communications\Sennheiser Softphone SDK\Configs",
                                                                                    @"HKEY_CURRENT_USER\SOFTWARE\Sennheiser Communications\Sennheiser Softphone SDK\Configs", 
                                                                                };

        // Specifies the version of the Sennheiser SDK this software is built for - the installed version on the target-system must be atleast this version.
        private readonly Version _builtFor = new Version("2.3.2400");

        /// <summary>
        /// Set at the end of the first Dispose call, so later Dispose and Cleanup calls return at
        /// once.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Created once in DoInitialize and kept across re-initialization. Most readers copy it
        /// into a local before the null check, so a concurrent DoCleanup nulling the field does not
        /// break a check already made.
        /// </summary>
        private SdkSession _session;
        /// <summary>
        /// Gates the logged-in and logged-out requests so each is sent once per transition. It is
        /// cleared only when the SDK acknowledges the log-out with Success.
        /// </summary>
        private bool _isLoggedOn;
        /// <summary>
        /// Parsed from the registry value CurrentVersion. It is null when no key holds a value or
        /// the text does not parse as a Version.
        /// </summary>
        private Version _installedVersion;
        /// <summary>
        /// The SDK's DestinationDir from the same registry key as the version. It is set to empty
        /// when that folder does not exist, and an empty value stops the session from being
        /// created.
        /// </summary>
        private string _installedPath;
        /// <summary>
        /// Full path of the icon passed as SfIconImage, or null when there is no entry assembly or
        /// the file is absent.
        /// </summary>
        private readonly string softphoneIconSrc;

        #endregion

        #region constructor

        /// <summary>
        /// Sets the base name and resolves the icon path. No SDK access happens here; that is left
        /// to DoInitialize.
        /// </summary>
        public Sennheiser() : base("Sennheiser") {
            if (p_log.IsVerboseEnabled) p_log.Verbose("Sennheiser integration loading ..");

            // GetEntryAssembly can return null, for example when called from unmanaged code. The
            // icon path then stays null.
            var entryAssembly = Assembly.GetEntryAssembly();
            if (entryAssembly != null) {
                softphoneIconSrc = Path.GetDirectoryName(entryAssembly.Location);
                if (!string.IsNullOrWhiteSpace(softphoneIconSrc)) {
                    // Resolves to <entry assembly dir>\Resources\lanbeno_16.ico. It is set to
                    // null when the file is absent.
                    softphoneIconSrc = Path.Combine(softphoneIconSrc, "Resources", "lanbeno_16.ico");
                    if (!File.Exists(softphoneIconSrc)) {
                        p_log.Warn($"Unable to locate the headset softphone icon : '{softphoneIconSrc}'");
                        softphoneIconSrc = null;
                    }
                }
            }
            // Starts with an empty health domain so only results from this instance are shown.
            ClearHealth();
            if (p_log.IsVerboseEnabled) p_log.Verbose("Sennheiser integration loaded with Icon: '" + softphoneIconSrc + "'");
        }

        protected override string HealthDomainTitle => SennheiserHealthDomainId;
        protected override string HealthDomainId => SennheiserHealthDomainId;

        /// <summary>
        /// True while at least one headset connected event has been recorded and not yet matched by
        /// a disconnect.
        /// </summary>
        public override bool HasActiveDevice {
            get {
                lock (_knownHeadsets) {
                    return _knownHeadsets.Any();
                }
            }
        }

        /// <summary>
        /// A null argument counts as disconnected, so the socket health item reports Error.
        /// </summary>
        private void OnSocketEvent(object sender, SdkSocketEventArgs e) {
            ValidateProcessSocketHealth(e?.IsConnected ?? false);
        }

        /// <summary>
        /// A null argument counts as not running, so the process health item reports Error.
        /// </summary>
        private void OnProcessEvent(object sender, SdkProcessEventArgs e) {
            ValidateProcessRunningHealth(e?.IsRunning ?? false);
        }

        /// <summary>
        /// Dispatches SDK events by runtime type. Call events carry the SDK's id and are translated
        /// back to the softphone id before the cache is updated and a headset action is raised for
        /// the softphone.
        /// </summary>
        private void EventReceived(object sender, EventReceivedEventArgs e) {
            if (e == null) return;

            switch (e.Event) {
                // The call is removed from the cache before HangupButton is raised. An SDK id with
                // no mapping gives the empty string, so the remove only logs and the action
                // carries an empty call id.
                case EvtCallEnded @event: {
                    string callId = CallIdFromSennheiserId(@event.CallId);
                    if (p_log.IsVerboseEnabled) p_log.Verbose("CallEnded event received for callid: " + @event.CallId);

                    RemoveCallWithCallId(callId);
                    SendHeadsetActionEvent(new HeadsetActionEventArgs(callId, HeadsetAction.HangupButton));
                    break;
                }
                // Marks the cached call Held and raises ParkButton, so the softphone parks the
                // call.
                case EvtCallOnHold @event: {
                    string callId = CallIdFromSennheiserId(@event.CallId);
                    if (p_log.IsVerboseEnabled) p_log.Verbose("CallOnHold event received for callid: " + @event.CallId);

                    UpdateCallState(callId, WPSPCallState.Held);
                    SendHeadsetActionEvent(new HeadsetActionEventArgs(callId, HeadsetAction.ParkButton));
                    break;
                }

                // Replies to the SDK's mute query with whether any cached call is muted.
                // IdForResponse and SfId are echoed from the event so the SDK can match this reply
                // to its question.
                case EvtGetSFMuteStatus @event: {
                    RespSFMuteStatus response = new RespSFMuteStatus {IdForResponse = @event.IdForResponse, MuteBool = HaveMutedCalls(), ReturnCode = ReturnCode.Success, SfId = @event.SfId};
                    _session.Send(response);
                    break;
                }

                // Records the headset and refreshes the active-headset health item. This is the
                // only place headsets are added.
                case EvtHeadsetConnected @event: {
                    if (p_log.IsVerboseEnabled) p_log.Verbose("HeadsetConnected event received for: " + @event.HeadsetName + ", " + @event.HeadsetType + " [" + @event.HeadsetPath + "]");
                    AddHeadsetInfo(@event.HeadsetName, @event.HeadsetPath, @event.HeadsetType);
                    break;
                }
                // Removes the headset that has equal name, path and type, then refreshes the
                // active-headset health item.
                case EvtHeadsetDiconnected @event: {
                    if (p_log.IsVerboseEnabled) p_log.Verbose("Headset diconnected event received for: " + @event.HeadsetName + ", " + @event.HeadsetType + " [" + @event.HeadsetPath + "]");
                    RemoveHeadsetInfo(@event.HeadsetName, @event.HeadsetPath, @event.HeadsetType);
                    break;
                }
                // Resuming from the headset marks the call Connected and raises UnparkButton.
                case EvtHeldCallResumed @event: {
                    string callId = CallIdFromSennheiserId(@event.CallId);
                    if (p_log.IsVerboseEnabled) p_log.Verbose("CallHeld event received for callid: " + callId);

                    UpdateCallState(callId, WPSPCallState.Connected);
                    SendHeadsetActionEvent(new HeadsetActionEventArgs(callId, HeadsetAction.UnparkButton));
                    break;
                }
                // Both accept variants, normal and on off-hook, set Connected and raise
                // AnswerButton.
                case EvtInCallAccepted @event: {
                    string callId = CallIdFromSennheiserId(@event.CallId);
                    if (p_log.IsVerboseEnabled) p_log.Verbose("CallAccepted event received for callid: " + callId);

                    UpdateCallState(callId, WPSPCallState.Connected);
                    SendHeadsetActionEvent(new HeadsetActionEventArgs(callId, HeadsetAction.AnswerButton));
                    break;
                }
                case EvtInCallAcceptedOnOffhook @event: {
                    string callId = CallIdFromSennheiserId(@event.CallId);
                    if (p_log.IsVerboseEnabled) p_log.Verbose("CallAcceptedOnOffhook event received for callid: " + callId);

                    UpdateCallState(callId, WPSPCallState.Connected);
                    SendHeadsetActionEvent(new HeadsetActionEventArgs(callId, HeadsetAction.AnswerButton));
                    break;
                }

                // Rejection at the headset is handled like a hang-up: the call is removed and
                // HangupButton is raised.
                case EvtInCallRejected @event: {
                    string callId = CallIdFromSennheiserId(@event.CallId);
                    if (p_log.IsVerboseEnabled) p_log.Verbose("CallRejected event received for callid: " + callId);

                    RemoveCallWithCallId(callId);
                    SendHeadsetActionEvent(new HeadsetActionEventArgs(callId, HeadsetAction.HangupButton));
                    break;
                }

                // Marks the integration non-functional. Only a later successful SocketConnected
                // handshake sets IsFunctional back to true.
                case EvtListenerClosed @event: {
                    IsFunctional = false;
                    p_log.Info("SDK Listener closing : " + @event.Reason);
                    break;
                }
                // Headset mute is passed on as MuteActivated with no call id. The cached IsMuted
                // flags are left unchanged here.
                case EvtMuteSoftphone _: {
                    if (p_log.IsVerboseEnabled) p_log.Verbose("MuteSoftphone event received..");
                    SendHeadsetActionEvent(new HeadsetActionEventArgs(HeadsetAction.MuteActivated));
                    break;
                }
                // Answers OffHookFailed, which matches OffHookSupportBool = false in the establish
                // request below.
                case EvtOffHook @event: {
                    if (p_log.IsVerboseEnabled) p_log.Verbose("OffHook event received..");
                    RespOffHook response = new RespOffHook {IdForResponse = @event.IdForResponse, ReturnCode = ReturnCode.OffHookFailed, SfId = @event.SfId};
                    _session.Send(response);
                    break;
                }
                case EvtOnHook @event: {
                    if (p_log.IsVerboseEnabled) p_log.Verbose("OnHook event received with reason: " + @event.Reason);
                    break;
                }
                // Answers RedialFailed with an empty target, which matches RedialSupportBool =
                // false in the establish request.
                case EvtRedialLastUser @event: {
                    if (p_log.IsVerboseEnabled) p_log.Verbose("RedialLastUser event received, we are responding with RedialFailed to headset.");
                    RespRedialLastUser response = new RespRedialLastUser {ReturnCode = ReturnCode.RedialFailed, CallPlacedTo = "", IdForResponse = @event.IdForResponse, SfId = @event.SfId};
                    _session.Send(response);
                    break;
                }
                // The SDK socket is up, so this performs the establish-connection handshake. The
                // outcome drives the connection health item and IsFunctional.
                case EvtSocketConnected @event: {
                    if (p_log.IsVerboseEnabled) p_log.Verbose("SocketConnected event received, establishing connection..");
                    var shouldEnableLogging = false;
                    // Only return code 0 leads to the handshake. Any other code leaves the flag
                    // false.
                    if (@event.ReturnCode == 0) {
                        // Advertises mute support only. SfIconImage may be null when no icon file
                        // was found.
                        ReqEstablishConnection request = new ReqEstablishConnection {MuteSupportBool = true, OffHookSupportBool = false, RedialSupportBool = false, SfIconImage = softphoneIconSrc, SfName = softphoneName};
                        AckEstablishConnection response = _session.Send<AckEstablishConnection>(request);
                        if (response == null) {
                            if (p_log.IsVerboseEnabled) p_log.Verbose("SocketConnected event received, establishing connection..");
                        }
                        else {
                            // Success marks the connection usable. Timeout schedules
                            // ReconnectAsync, which retries Connect after 5 seconds. Any other
                            // code leaves the integration non-functional.
                            shouldEnableLogging = response.ReturnCode == ReturnCode.Success;
                            if (!shouldEnableLogging && response.ReturnCode == ReturnCode.Timeout) ReconnectAsync();
                        }
                    }
                    if (p_log.IsDebugEnabled) p_log.Debug($"SocketConnected event handled: Successfully connected? => {shouldEnableLogging}");
                    // Health and IsFunctional come from the same flag, so a failed handshake shows
                    // an Error item and disables the integration together.
                    ValidateEstablishSocketHealth(shouldEnableLogging);
                    IsFunctional = shouldEnableLogging;
                    break;
                }
                case EvtUnmuteSoftphone _: {
                    SendHeadsetActionEvent(new HeadsetActionEventArgs(HeadsetAction.MuteDeactivated));
                    break;
                }
                default:
                    // Unhandled event types are only logged. No reply is sent for them.
                    if (p_log.IsVerboseEnabled) p_log.Verbose($"Unsupported event received from headset [{e.Event}]");
                    break;
            }
        }

        /// <summary>
        /// Reports the result of the establish-connection handshake as the sdkEstablished health
        /// item.
        /// </summary>
        private void ValidateEstablishSocketHealth(bool success) {
            if(success)
                SendHealthChangedEvent(SdkEstablishedConnectionItemId, Text.SdkConnectionEstablishedSuccess, HealthStatus.Ok);
            else
                SendHealthChangedEvent(SdkEstablishedConnectionItemId, Text.SdkConnectionEstablishedFailed, HealthStatus.Error);
        }

        /// <summary>
        /// Reports whether the session's socket to the SDK process is connected.
        /// </summary>
        private void ValidateProcessSocketHealth(bool success) {
            if (success)
                SendHealthChangedEvent(SdkSocketConnectedItemId, Text.SdkConnectedSuccess, HealthStatus.Ok);
            else
                SendHealthChangedEvent(SdkSocketConnectedItemId, Text.SdkConnectedFailed, HealthStatus.Error);
        }
        
        /// <summary>
        /// Reports whether the SDK process is running.
        /// </summary>
        private void ValidateProcessRunningHealth(bool success) {
            if (success)
                SendHealthChangedEvent(ProcessRunningItemId, Text.SdkProcessStarted, HealthStatus.Ok);
            else 
                SendHealthChangedEvent(ProcessRunningItemId, Text.SdkProcessFailed, HealthStatus.Error);
        }

        /// <summary>
        /// The message and status are chosen under the list lock, and the health event is raised
        /// after the lock is released.
        /// </summary>
        private void ValidateKnownDevicesHealth() {
            string message;
            HealthStatus status = HealthStatus.Error;
            lock (_knownHeadsets) {
                if (_knownHeadsets.Any()) {
                    message = Text.HasActiveDevice;
                    status = HealthStatus.Ok;
                }
                else
                    message = Text.NoActiveDevice;
            }
            SendHealthChangedEvent(HasActiveHeadsetItemId, message, status);
        }
        
        /// <summary>
        /// Duplicates are judged by HeadsetInformation equality, through List.Contains. Health is
        /// refreshed even when the headset was already known.
        /// </summary>
        private void AddHeadsetInfo(string name, string path, string type) {
            var info = new HeadsetInformation(name, path, type);
            lock (_knownHeadsets) {
                if (!_knownHeadsets.Contains(info)) _knownHeadsets.Add(info);
            }
            ValidateKnownDevicesHealth();
        }
        
        /// <summary>
        /// Removing a headset that is not in the list changes nothing, but health is still
        /// refreshed.
        /// </summary>
        private void RemoveHeadsetInfo(string name, string path, string type) {
            var info = new HeadsetInformation(name, path, type);
            lock (_knownHeadsets) {
                _knownHeadsets.Remove(info);
            }
            ValidateKnownDevicesHealth();
        }

        /// <summary>
        /// True when at least one cached call has IsMuted set. Used to answer the SDK's mute query
        /// and DoIsActiveDeviceMuted.
        /// </summary>
        private bool HaveMutedCalls() {
            var result = false;
            lock (_lock) {
                if (_knownCalls.Any()) {
                    foreach (var call in _knownCalls) {
                        if (call.Value.IsMuted) {
                            result = true;
                            break;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the existing SDK id for a softphone call, or creates one and stores it. A call
        /// therefore keeps the same SDK id for every later request.
        /// </summary>
        private string GetSennheiserIdForCallId(string callId) {
            string result;
            lock (_lock) {
                if (!_callIds.TryGetValue(callId, out result)) {
                    DateTime now = DateTime.Now;
                    // The id is the time elapsed since the start of the year two years back,
                    // counted in tenths of a second. For example, 86,400,000 ms elapsed (one day)
                    // gives 864000, so the id is "864000". Because the span is under three years,
                    // the value stays within int range.
                    result = ((int) (now.Subtract(new DateTime(DateTime.Now.Year - 2, 1, 1)).TotalMilliseconds / 100.0)).ToString();
                    _callIds.Add(callId, result);
                }
            }

            if (p_log.IsVerboseEnabled) p_log.Verbose("SennheiserIdFromCallId('" + callId + "') --> " + result);
            return result;
        }

        /// <summary>
        /// Reverse lookup from SDK id to softphone id. It returns the empty string when the id was
        /// never issued here.
        /// </summary>
        private string CallIdFromSennheiserId(string sennheiserCallId) {
            var result = "";
            lock (_lock) {
                // ContainsValue compares exactly, so the loop below is reached only when an exact
                // match exists and then returns the first entry that matches ignoring case.
                if (_callIds.ContainsValue(sennheiserCallId)) {
                    foreach (var id in _callIds) {
                        if (id.Value.Equals(sennheiserCallId, StringComparison.InvariantCultureIgnoreCase)) {
                            result = id.Key;
                            break;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the cached call or null. All Do* call handlers use this to skip unknown ids.
        /// </summary>
        private HeadsetCallInfo GetCallWithCallId(string callId) {
            HeadsetCallInfo result = null;
            lock (_lock) {
                if (_knownCalls?.TryGetValue(callId, out result) ?? false) {
                    if (p_log.IsVerboseEnabled) p_log.Verbose($"Returning '{result}' for Call Id: {callId}");
                }
                else if (p_log.IsVerboseEnabled) p_log.Verbose("Cant find any callinfo for Call Id: " + callId);
            }
            return result;
        }

        /// <summary>
        /// A missing id is only logged, so removing the same call twice, for example terminate
        /// followed by a CallEnded event, does nothing harmful.
        /// </summary>
        private void RemoveCallWithCallId(string callId) {
            lock(_lock)
                if (_knownCalls.Remove(callId)) {
                    if (p_log.IsVerboseEnabled) p_log.Verbose("Successfully removed call with callid: " + callId);
                } else if (p_log.IsVerboseEnabled) p_log.Verbose("Was unable to remove call with callid: " + callId + ", most likely b.c it had already been removed..");
        }

        /// <summary>
        /// Creates or reuses the SDK id, then caches a new call unless one already exists for this
        /// softphone id. The SDK id text is returned in both cases.
        /// </summary>
        private string AddCall(string callId, string remoteAddress, string remoteName, bool isInbound) {
            string sennheiserId = GetSennheiserIdForCallId(callId);
            // The id text is parsed for HeadsetCallInfo. If parsing fails, -1 is stored instead.
            if(!int.TryParse(sennheiserId, out var intId))
                intId = -1;

            lock (_lock) {
                if (_knownCalls.ContainsKey(callId)) {
                    if (p_log.IsVerboseEnabled) p_log.Verbose("Cant add already knonwn callInfo " + callId);
                }
                else {
                    // Every new call starts Ringing whatever its direction. DoTerminateCall relies
                    // on this to choose a rejected request over CallEnded.
                    HeadsetCallInfo info = new HeadsetCallInfo(callId, intId, remoteAddress, remoteName, isInbound) {CallState = WPSPCallState.Ringing};
                    _knownCalls.Add(callId, info);
                }
            }
            return sennheiserId;
        }

        /// <summary>
        /// Unknown ids are only logged. No call entry is created here.
        /// </summary>
        private void UpdateCallState(string callId, WPSPCallState state) {
            lock (_lock) {
                if (_knownCalls.TryGetValue(callId, out HeadsetCallInfo info)) {
                    info.CallState = state;
                }
                else {
                    if (p_log.IsVerboseEnabled) p_log.Verbose("Update callstate called with unknown callId: " + callId);
                }
            }
        }

        /// <summary>
        /// Runs the reconnect on a thread-pool thread so the event handler that calls it is not
        /// blocked by the wait.
        /// </summary>
        private void ReconnectAsync() {
            p_log.Info("ReconnectAsync()");
            ThreadPool.QueueUserWorkItem(ReconnectThread);
        }

        /// <summary>
        /// Waits 5000 ms, then connects the session held at that moment. If the session was cleared
        /// meanwhile nothing happens. Exceptions are logged, because an unhandled exception on a
        /// thread-pool thread would end the process.
        /// </summary>
        private void ReconnectThread(object state) {
            try {
                var waitMilli = 5000;
                if (p_log.IsDebugEnabled)
                    p_log.Debug($"ReconnectThread() : Waiting {waitMilli} ms before trying again..");

                Thread.Sleep(waitMilli);
                var session = _session;
                if (session != null) {
                    if (p_log.IsDebugEnabled)
                        p_log.Debug("Reconnec    tThread() : Attempting to connect..");

                    if (session.Connect())
                        p_log.Info("reconnect success");
                    else
                        p_log.Warn("failed to reconnect");
                }
            }
            catch (Exception e) {
                p_log.Warn("ReconnectThread failed: " + e.Message);
            }
        }

        /// <summary>
        /// Resets state, finds the SDK in the registry, checks its version, creates the session
        /// once and connects with up to four attempts. The result passed to state.Complete is true
        /// only when a connect succeeded.
        /// </summary>
        protected override void DoInitialize(InitializerState state) {
            p_log.Info("Sennheiser integration initializing.");
            bool success = false;

            try {
                // Health, HasInitialized and IsFunctional are reset first, so a repeated
                // initialization does not keep results from a previous run.
                ClearHealth();

                HasInitialized = false;
                IsFunctional = false;

                string lastcheckedLocation = "";
                string versionCheckLocation = "";
                string installedVersionString = "";
                try {
                    // Probes the locations in list order and stops at the first one with a
                    // non-blank CurrentVersion. That location is remembered so DestinationDir is
                    // read from the same key.
                    foreach (string location in this._sdkRegistryLocations) {
                        lastcheckedLocation = location;
                        try {
                            // Registry.GetValue returns null when the key does not exist, and the
                            // cast yields null for a value that is not a string. Both are treated
                            // as not found.
                            installedVersionString = Registry.GetValue(location, "CurrentVersion", "") as string;
                        }
                        catch (Exception e) {
                            installedVersionString = "";
                            p_log.Error("Error when reading installedVersionString from registry", e);
                        }
                        if (!string.IsNullOrWhiteSpace(installedVersionString)) {
                            versionCheckLocation = location;
                            break;
                        }
                    }
                    if (!string.IsNullOrEmpty(installedVersionString)) {
                        if (!Version.TryParse(installedVersionString, out this._installedVersion)) {
                            p_log.Warn("Failed to parse Installed version string (" + installedVersionString + ") to Version");
                            this._installedVersion = null;
                        }
                    }
                }
                catch (Exception e) {
                    p_log.Error("Failed to read Registry key: " + lastcheckedLocation + ", Value: CurrentVersion", e);
                    this._installedVersion = null;
                }

                // Version gate: for example, an installed 2.3.2500 compares greater than or equal
                // to 2.3.2400 and passes, while 2.2.9999 compares lower and is reported as too
                // old.
                if (this._installedVersion != null && this._installedVersion.CompareTo(this._builtFor) >= 0) {
                    try {
                        try {
                            this._installedPath = Registry.GetValue(versionCheckLocation, "DestinationDir", "") as string;
                        }
                        catch (Exception e) {
                            this._installedPath = "";
                            p_log.Error("Error when getting installed destination dir", e);
                        }

                        // A missing or non-existent folder clears the path, which later skips
                        // session creation.
                        if (string.IsNullOrEmpty(this._installedPath) || !Directory.Exists(this._installedPath)) {
                            p_log.Error("Configured SennHeiser SDK directory does not exist: '" + this._installedPath + "'");
                            this._installedPath = "";
                        }
                    }
                    catch (Exception e) {
                        p_log.Error("Failed to read Registry key: " + versionCheckLocation + ", Value: DestinationDir", e);
                        _installedPath = "";
                    }
                }
                else {
                    // A parsed but too-old version raises the sdkVersionOld Error health item.
                    // When no version was found, the event is only logged.
                    if (this._installedVersion != null) {
                        p_log.Warn($"Installed version {_installedVersion} is not support. Please upgrade to atleast version {_builtFor} to use the Sennheiser integration");
                        SendHealthChangedEvent(ToOldVersionInstalled, string.Format(Text.VersionTooOld, _installedVersion, _builtFor), HealthStatus.Error);
                    }
                    else if (p_log.IsVerboseEnabled) p_log.Verbose("Could not find any installed SDK information in registry");
                }

                // Session work happens only when a valid install folder was found. Otherwise
                // success stays false.
                if (!string.IsNullOrWhiteSpace(_installedPath)) {
                    if (p_log.IsVerboseEnabled) p_log.Verbose($"Found installed version {this._installedVersion} of Sennheiser SDK at '{this._installedPath}'");

                    var session = _session;
                    // The session is built once and its handlers are added once. A later
                    // initialization reuses it and only tries to connect again.
                    if (session == null) {
                        session = new SdkSession(_installedPath);
                        _session = session;
                        // Initial process and socket health are taken from the new session before
                        // the event handlers keep them current.
                        ValidateProcessRunningHealth(session.IsProcessRunning);
                        ValidateProcessSocketHealth(session.IsConnectedToProcess);
                        session.EventReceived += EventReceived;
                        session.ProcessEvent += OnProcessEvent;
                        session.SocketEvent += OnSocketEvent;
                    }

                    if (session.IsProcessRunning) {
                        p_log.Info("Managed to start process");
                        var connected = false;
                        var retries = 0;
                        // Up to four Connect attempts with a 200 ms pause after each failure. For
                        // example, failing, failing, then succeeding ends after three attempts
                        // with success set to true. Four failures leave success false.
                        do {
                            retries++;
                            connected = session.Connect();
                            if (connected) {
                                p_log.Info("Managed to connect to process");
                                success = true;
                            }
                            else {
                                p_log.Warn("Failed to connect to process");
                                IsFunctional = false;
                                try {
                                    Thread.Sleep(200);
                                }
                                catch (Exception e) {
                                    p_log.Error("Error while waiting to retry connection.", e);
                                }
                            }
                        } while (!connected && retries < 4);
                    }
                    else {
                        p_log.Warn("Failed to start process");
                        IsFunctional = false;
                    }
                }

                // Reached even when no SDK was found. Whether initialization succeeded is reported
                // through success rather than through this flag.
                HasInitialized = true;
                p_log.Info("Sennheiser integration initialized.");
            }
            finally {
                // Completed with success as the result, and this also happens when an exception
                // escapes the block above.
                state.Complete(true, success);
            }
        }

        /// <summary>
        /// Completes with the result of the disable request. It is false when there is no session.
        /// </summary>
        protected override void DoDisableLogging(AsyncState state) {
            bool isOk = false;
            try {
                isOk = DisableLoggingInternal();
            }
            finally {
                state.Complete(isOk);
            }
        }

        /// <summary>
        /// With no session the response is null, so a warning is logged and false is returned. Only
        /// a Success return code counts as disabled.
        /// </summary>
        private bool DisableLoggingInternal() {
            ReqDisableLogging rq = new ReqDisableLogging();
            AckDisableLogging response = _session?.Send<AckDisableLogging>(rq);
            if (response is {ReturnCode: ReturnCode.Success}) {
                if (p_log.IsVerboseEnabled) p_log.Verbose("SennheiserSDK logging disabled.");
                return true;
            }

            p_log.Warn($"Request to disable SDk logging failed with error-code: '{response?.ReturnCode}'");
            return false;
        }

        /// <summary>
        /// Muted only when a headset is known and some cached call is muted. _lock is taken inside
        /// the headset list lock.
        /// </summary>
        protected override void DoIsActiveDeviceMuted(IsActiveDeviceMutedState state) {
            bool isMuted = false;
            try {
                lock (_knownHeadsets) {
                    isMuted = _knownHeadsets.Any() && HaveMutedCalls();
                }
            }
            finally {
                state.Complete(true, isMuted);
            }
        }

        /// <summary>
        /// A request is sent only when the wanted state differs from the cached IsMuted. The cached
        /// flag is set whether or not the SDK acknowledges, and an unchanged state is only logged.
        /// </summary>
        protected override void DoMuteCall(MuteCallState state) {
            string callId = state.CallId;
            bool mute = state.Mute;
            p_log.Info($"MuteCall({callId}, {mute})");
            bool isOk = false;
            try {
                HeadsetCallInfo info = GetCallWithCallId(callId);
                if (info == null) {
                    if (p_log.IsDebugEnabled) p_log.Debug($"MuteCall({callId}, {mute}) unable to find a call with this callid, ignoring request..");
                    isOk = false;
                }
                else if (!info.IsMuted && mute) {
                    ReqMuteHeadset request = new ReqMuteHeadset();
                    _session?.Send<AckMuteHeadset>(request);
                    info.IsMuted = true;
                }
                else if (info.IsMuted && !mute) {
                    ReqUnmuteHeadset request = new ReqUnmuteHeadset();
                    _session?.Send<AckUnmuteHeadset>(request);
                    info.IsMuted = false;
                }
                else {
                    if (p_log.IsVerboseEnabled) p_log.Verbose($"Ignoring MuteCall({callId}, {mute}) because Mute state for callId is already set to {info.IsMuted}");
                }
                isOk = true;
                if (p_log.IsDebugEnabled) p_log.Debug($"MuteCall({callId}, {mute}) completed");
            }
            finally {
                state.Complete(isOk);
            }
        }

        /// <summary>
        /// Unknown calls are cached and announced to the SDK. A repeated IncomingCall for a known
        /// id is ignored.
        /// </summary>
        protected override void DoIncomingCall(IncomingCallState state) {
            string callId = state.CallId;
            string remoteAddress = state.RemoteAddress;
            string remoteName = state.RemoteName;
            p_log.Info("IncomingCall(" + callId + ", " + remoteAddress + ", " + remoteName + ")");
            try {
                if (GetCallWithCallId(callId) == null) {
                    bool firstIncomingRequest;
                    // This must be read before AddCall, which makes the cache non-empty. For
                    // example, with no calls the SDK gets ReqFirstIncomingCall, and a second call
                    // arriving while the first rings gets ReqIncomingCall.
                    lock (_lock)
                        firstIncomingRequest = !_knownCalls.Any();

                    string sennheiserId = AddCall(callId, remoteAddress, remoteName, true);
                    var session = _session;
                    if (session != null) {
                        if (firstIncomingRequest) {
                            ReqFirstIncomingCall request = new ReqFirstIncomingCall {CallerName = remoteName, CallId = sennheiserId};
                            // The cast picks the generic Send overload that returns
                            // AckIncomingCall.
                            session.Send<AckIncomingCall>((ReqSfBase<AckIncomingCall>) request);
                        }
                        else {
                            ReqIncomingCall request = new ReqIncomingCall {CallerName = remoteName, CallId = sennheiserId};
                            session.Send<AckIncomingCall>((ReqSfBase<AckIncomingCall>) request);
                        }
                    }
                }
                else {
                    if (p_log.IsVerboseEnabled) p_log.Verbose("Ignoring IncomingCall(" + callId + ", " + remoteAddress + ", " + remoteName + ") because Call Id is already known");
                }
                if (p_log.IsDebugEnabled) p_log.Debug("IncomingCall(" + callId + ", " + remoteAddress + ", " + remoteName + ") completed");
            }
            finally {
                state.Complete(true);
            }
        }

        /// <summary>
        /// Caches the call as outbound and Ringing and tells the SDK. A repeated OutgoingCall for a
        /// known id is ignored.
        /// </summary>
        protected override void DoOutgoingCall(OutgoingCallState state) {
            string callId = state.CallId;
            string remoteAddress = state.RemoteAddress;
            string remoteName = state.RemoteName;
            p_log.Info("OutgoingCall(" + callId + ", " + remoteAddress + ", " + remoteName + ")");
            try {
                if (GetCallWithCallId(callId) == null) {
                    string sennheiserId = AddCall(callId, remoteAddress, remoteName, false);
                    var session = _session;
                    if (session != null) {
                        ReqOutgoingCall request = new ReqOutgoingCall {CallerName = remoteName, CallId = sennheiserId};
                        session.Send<AckOutgoingCall>(request);
                    }
                }
                else {
                    if (p_log.IsVerboseEnabled) p_log.Verbose("Ignoring OutgoingCall(" + callId + ", " + remoteAddress + ", " + remoteName + ") because Call Id is already known");
                }
                if (p_log.IsDebugEnabled) p_log.Debug("OutgoingCall() completed");
            }
            finally {
                state.Complete(true);
            }
        }

        /// <summary>
        /// Unknown or already connected calls are ignored. Otherwise other connected calls are put
        /// on hold first, then the SDK is told this call is active.
        /// </summary>
        protected override void DoAnsweredCall(AnsweredCallState state) {
            string callId = state.CallId;
            p_log.Info("AnsweredCall(" + callId + ")");
            try {
                HeadsetCallInfo infoToAnswer = GetCallWithCallId(callId);
                if (infoToAnswer == null) {
                    if (p_log.IsVerboseEnabled) p_log.Verbose("Ignoring AnsweredCall(" + callId + "), because no matching call could be located ..");
                }
                else if (infoToAnswer.CallState == WPSPCallState.Connected) {
                    if (p_log.IsVerboseEnabled) p_log.Verbose("Ignoring AnsweredCall(" + callId + "), because call was already connected ..");
                }
                else {
                    // Collects connected calls while holding _lock, then calls HoldCall after the
                    // lock is released. The call being answered is never collected, because it is
                    // not Connected.
                    List<HeadsetCallInfo> heldCalls = new List<HeadsetCallInfo>();
                    lock (_lock) {
                        if (_knownCalls.Any()) {
                            foreach (var call in _knownCalls) {
                                if (call.Value.CallState == WPSPCallState.Connected) {
                                    heldCalls.Add(call.Value);
                                }
                            }
                        }
                    }
                    if (heldCalls.Any()) {
                        foreach (var call in heldCalls) {
                            HoldCall(call.CallId);
                        }
                    }

                    string sennheiserId = GetSennheiserIdForCallId(callId);
                    var session = _session;
                    if (session != null) {
                        // A held call is resumed. A ringing call is accepted as inbound or
                        // outbound according to its direction.
                        if (infoToAnswer.CallState == WPSPCallState.Held) {
                            session.Send(new ReqHeldCallResumed(sennheiserId));
                        }
                        else
                        if (infoToAnswer.IsInbound)
                            session.Send(new ReqInCallAccepted(sennheiserId));
                        else
                            session.Send(new ReqOutCallAccepted(sennheiserId));
                        // The cache is marked Connected only when a session existed to send the
                        // request.
                        UpdateCallState(callId, WPSPCallState.Connected);
                    }
                }
                if (p_log.IsDebugEnabled) p_log.Debug("AnsweredCall(" + callId + ") completed");
            }
            finally {
                state.Complete(true);
            }
        }

        /// <summary>
        /// Ignores unknown or already disconnected calls. Otherwise it tells the SDK the call ended
        /// and removes it from the cache.
        /// </summary>
        protected override void DoTerminateCall(TerminateCallState state) {
            string callId = state.CallId;
            p_log.Info("TerminateCall(" + callId + ")");
            try {
                HeadsetCallInfo infoToTerminate = GetCallWithCallId(callId);
                if (infoToTerminate == null) {
                    if (p_log.IsVerboseEnabled) p_log.Verbose("Ignoring TerminateCall(" + callId + "), because no matching call could be located ..");
                }
                else if (infoToTerminate.CallState == WPSPCallState.Disconnected) {
                    if (p_log.IsVerboseEnabled) p_log.Verbose("Ignoring TerminateCall(" + callId + "), because call was already disconnected ..");
                }
                else {
                    bool wasInbound = infoToTerminate.IsInbound;
                    // Direction and state are captured before the state is overwritten with
                    // Disconnected, because the request below depends on the earlier state.
                    WPSPCallState wasState = infoToTerminate.CallState;
                    UpdateCallState(callId, WPSPCallState.Disconnected);

                    string sennheiserId = GetSennheiserIdForCallId(callId);
                    bool success = false;
                    var session = _session;
                    if (session != null) {
                        // Inbound and Ringing sends InCallRejected, outbound and Ringing sends
                        // OutCallRejected, and Connected or Held sends CallEnded. Success needs a
                        // non-null reply with Success.
                        if (wasInbound && (wasState == WPSPCallState.Ringing)) {
                            var rsp = session?.Send(new ReqInCallRejected(sennheiserId));
                            success = rsp != null && rsp.ReturnCode == ReturnCode.Success;
                        }
                        else if (!wasInbound && (wasState == WPSPCallState.Ringing)) {
                            var rsp = session?.Send(new ReqOutCallRejected(sennheiserId));
                            success = rsp != null && rsp.ReturnCode == ReturnCode.Success;
                        }
                        else {
                            var rsp = session?.Send(new ReqCallEnded(sennheiserId));
                            success = rsp != null && rsp.ReturnCode == ReturnCode.Success;
                        }
                    }

                    if (success) {
                        if (p_log.IsVerboseEnabled) p_log.Verbose($"Successfully terminated call [{callId}] State={wasState}, Inbound={wasInbound}");
                    }
                    else p_log.Warn($"Unable to terminate call [{callId}] State={wasState}, Inbound={wasInbound}");

                    // The call is removed whatever the SDK replied, so a failed request does not
                    // leave the call cached.
                    RemoveCallWithCallId(callId);
                }
                if (p_log.IsDebugEnabled) p_log.Debug("TerminateCall(" + callId + ") completed");
            }
            finally {
                state.Complete(true);
            }
        }

        /// <summary>
        /// Calls that are not Held are marked Held and the SDK is told. The cache is updated before
        /// the request is sent.
        /// </summary>
        protected override void DoHoldCall(HoldCallState state) {
            string callId = state.CallId;
            p_log.Info("HoldCall(" + callId + ")");
            try {
                HeadsetCallInfo infoToHold = GetCallWithCallId(callId);
                if (infoToHold == null) {
                    if (p_log.IsVerboseEnabled) p_log.Verbose("Ignoring HoldCall(" + callId + "), because no matching call could be located ..");
                }
                else if (infoToHold.CallState == WPSPCallState.Held) {
                    if (p_log.IsVerboseEnabled) p_log.Verbose("Ignoring HoldCall(" + callId + "), because call was already in Held state ..");
                }
                else {
                    UpdateCallState(callId, WPSPCallState.Held);

                    string sennheiserId = GetSennheiserIdForCallId(callId);
                    _session?.Send<AckCallHeld>(new ReqCallHeld(sennheiserId));
                    if (p_log.IsDebugEnabled) p_log.Debug("HoldCall() completed");
                }
            }
            finally {
                state.Complete(true);
            }
        }

        /// <summary>
        /// Calls that are not Connected are marked Connected, and the SDK is sent
        /// ReqHeldCallResumed.
        /// </summary>
        protected override void DoResumeCall(ResumeCallState state) {
            string callId = state.CallId;
            p_log.Info("ResumeCall(" + callId + ")");
            try {
                HeadsetCallInfo infoToAnswer = GetCallWithCallId(callId);
                if (infoToAnswer == null) {
                    if (p_log.IsVerboseEnabled) p_log.Verbose("Ignoring ResumeCall(" + callId + "), because not maching call could be located ..");
                }
                else if (infoToAnswer.CallState == WPSPCallState.Connected) {
                    if (p_log.IsVerboseEnabled) p_log.Verbose("Ignoring ResumeCall(" + callId + "), because call was already connected ..");
                }
                else {
                    UpdateCallState(callId, WPSPCallState.Connected);

                    string sennheiserId = GetSennheiserIdForCallId(callId);
                    _session?.Send<AckHeldCallResumed>(new ReqHeldCallResumed(sennheiserId));
                }
                if (p_log.IsDebugEnabled) p_log.Debug("ResumeCall() completed");
            }
            finally {
                state.Complete(true);
            }
        }

        /// <summary>
        /// Sends logged-in once per log-on. SDK logging is enabled only after the SDK acknowledges
        /// with Success.
        /// </summary>
        protected override void DoLoggedOn(AsyncState state) {
            if (p_log.IsVerboseEnabled) p_log.Verbose("LoggedOn()");
            try {
                var session = _session;
                if (session != null) {
                    if (!_isLoggedOn) {
                        ReqSfLoggedIn request = new ReqSfLoggedIn();
                        var response = session.Send<AckSFLoggedIn>(request);
                        if (response?.ReturnCode == ReturnCode.Success) {
                            _isLoggedOn = true;
                            EnableLoggingInternal();
                        }
                    }
                }
                if (p_log.IsDebugEnabled) p_log.Debug("LoggedOn() completed");
            }
            finally {
                state.Complete(true);
            }
        }

        /// <summary>
        /// Completes with true whatever the log-off outcome.
        /// </summary>
        protected override void DoLoggedOff(AsyncState state) {
            try {
                DoLoggedOffInternal();
            }
            finally {
                state.Complete(true);
            }
        }
        
        /// <summary>
        /// Does nothing without a session or when not logged on. Otherwise it disables SDK logging
        /// first, then logs out.
        /// </summary>
        private void DoLoggedOffInternal() {
            var session = _session;
            if (session == null || !_isLoggedOn) {
                if (p_log.IsDebugEnabled) p_log.Debug("DoLoggedOffInternal() called when already logged off");
                return;
            }
            if (p_log.IsVerboseEnabled) p_log.Verbose("LoggedOff()");
            DisableLoggingInternal();
            ReqSfLoggedOut request = new ReqSfLoggedOut();
            var response = session.Send<AckSFLoggedOut>(request);
            if (response?.ReturnCode == ReturnCode.Success) {
                _isLoggedOn = false;
            }
            if (p_log.IsDebugEnabled) p_log.Debug("LoggedOff() completed");
        }

        /// <summary>
        /// Completes with the enable result, which is false on any failure.
        /// </summary>
        protected override void DoEnableLogging(AsyncState state) {
            var isOk = false;
            try {
                isOk = EnableLoggingInternal();
            }
            finally {
                state.Complete(isOk);
            }
        }

        private bool EnableLoggingInternal() {
            try {
                // Deletes a leftover log file so the SDK starts a new one. A failed delete is
                // logged and the request is still sent.
                if (File.Exists(@"c:\temp\sennheisersdk.log")) {
                    // SDK log file path cant handle double-paths e.g. a log file below the user's local application data folder = not valid
                    // but C:\temp\sennheisersdk.log = valid
                    File.Delete(@"c:\temp\sennheisersdk.log");
                    if (p_log.IsVerboseEnabled) p_log.Verbose("Removed old SennheiserSDK log.");
                }
            }
            catch (Exception ex) {
                p_log.Error("Error when removing old SDK log file", ex);
            }

            try {
                ReqEnableLogging rq = new ReqEnableLogging {LogFileName = @"c:\temp\sennheisersdk.log"};
                // With no session this throws. The exception is caught below and the method
                // returns false.
                AckEnableLogging response = _session.Send<AckEnableLogging>(rq);
                if (response is {ReturnCode: ReturnCode.Success}) {
                    if (p_log.IsVerboseEnabled) p_log.Verbose(@"Successfully requested SDK logging to file: 'c:\temp\sennheisersdk.log'");
                    return true;
                }

                if (p_log.IsVerboseEnabled) p_log.Verbose($"Request to enable logging failed with error-code: '{response?.ReturnCode}'");
            }
            catch (Exception e) {
                p_log.Error("Error when enabling logging for SDK", e);
            }
            return false;
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Runs only the unmanaged path: Dispose(false) skips Cleanup, so the session is not
        /// touched from the finalizer thread.
        /// </summary>
        ~Sennheiser() {
            Dispose(false);
        }
        
        /// <summary>
        /// Skips work after disposal. Otherwise DoCleanup runs through ExecuteAndWait, which waits
        /// for it to complete.
        /// </summary>
        private void Cleanup() {
            if (_disposed) return;

            // This is done async to avoid deadlocks that IDispose for that matter shouldnt trigger..
            var state = new AsyncState();
            ExecuteAndWait(DoCleanup, state);
        }

        /// <summary>
        /// Logs off while the session is still alive, clears the call maps, detaches handlers
        /// before disposing the session so no event reaches this object afterwards, then clears the
        /// health domain.
        /// </summary>
        private void DoCleanup(AsyncState state) {
            try {
                DoLoggedOffInternal();
                _callIds.Clear();
                _knownCalls.Clear();

                var session = _session;
                if (session != null) {
                    session.ProcessEvent -= OnProcessEvent;
                    session.SocketEvent -= OnSocketEvent;
                    session.EventReceived -= EventReceived;
                    session.Dispose();
                    // Nulls the field only if it still holds the session just disposed.
                    Interlocked.CompareExchange(ref _session, null, session);
                }

                Context?.HealthService.ClearDomain(SennheiserHealthDomainId);
            }
            catch (Exception e) {
                p_log.Error("DoCleanup() : Error while disposing SennheiserHeadset", e);
            }
            finally {
                p_log.Info("DoCleanup() : Signalling Complete..");
                state.Complete(true);
            }
        }

        /// <summary>
        /// With disposing true, the flags are cleared before cleanup so callers see the integration
        /// as unusable during teardown. _disposed is set before the base class runs.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (_disposed) return;

            if (p_log.IsVerboseEnabled) p_log.Verbose("Disposing");
            if (disposing) {
                IsFunctional = false;
                HasInitialized = false;
                Cleanup();
            }
            if (p_log.IsVerboseEnabled) p_log.Verbose("Disposed");
            _disposed = true;
            base.Dispose(disposing);
        }

        #endregion
    }
}
