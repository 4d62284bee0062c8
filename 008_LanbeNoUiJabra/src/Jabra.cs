/*
 * Connects the application's headset controller interface to a HID telephony device service. It
 * keeps a list of attached devices, makes the first one the active device, and mirrors call events
 * (incoming, outgoing, answered, held, resumed, terminated, muted) onto that device's hook,
 * ringer, hold, mute, audio link and caller-id states. Each public call operation puts its
 * arguments in a state object, posts a Do* worker to a private synchronization context, and waits
 * a bounded time for the worker to set Success; a timeout raises a health error. Button presses
 * flow the other way: they are posted to the same context, applied to the device and raised again
 * as HeadsetEvent actions. A named mutex stops a second instance from initializing, and Dispose
 * posts a teardown that returns the device to idle and disconnects the integration service.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using Welnolin;
using JabraHidTelephonyApi;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Jabra.Resources;

namespace LanbeNo.Ui.Jabra
{
    /// <summary>
    ///     Initial version of the integration shell.
    /// </summary>
    public class Jabra : IHeadsetController, IDisposable
    {

        /// <summary>
        /// The domain id is used three ways: as the log writer name, as the health domain that
        /// Initialize pre-registers, and as the name of the synchronization context. The three item
        /// ids that follow tag the separate health reports written in that domain: range, battery,
        /// and communication timeout.
        /// </summary>
        const string JabraHealthDomainId = "Jabra";
        const string OutOfRangeHealthItemId = "outofrange";
        const string BatteryStatusHealthItemId = "batterystatus";
        const string HeadsetConnectionTimeoutHealthItemId = "comstatus";

        /// <summary>
        /// Created once in the constructor with the affinity-based kind. Every public call
        /// operation, DoDispose and each button event reach their worker method through Post on
        /// this context, so the call bookkeeping in _calls is read and written from the posted
        /// workers rather than directly on caller threads.
        /// </summary>
        private readonly SynchronizationContext _syncContext;
        private readonly LogWriter _log;
        /// <summary>
        /// Tracked calls, keyed by call id and held without a lock. Changes in the count drive the
        /// device lock. Going from zero to one call locks the active device in AddCallId. Reaching
        /// zero in RemoveCallId puts the device on hook and unlocks it.
        /// </summary>
        private readonly Dictionary<string, HeadsetCallInfo> _calls;

        /// <summary>
        /// Holds a button event's sender and arguments so that OnActiveDevice_ButtonInput can hand
        /// both to DoOnActiveDevice_ButtonInput through Post, which takes a single state object.
        /// </summary>
        private class ButtonInputState
        {
            internal object sender;
            internal ButtonInputEventArgs eventArgs;
            public ButtonInputState()
            {
            }
        }

        /// <summary>
        /// Holds the named mutex only when this instance created it in IsIntegrationAlreadyLoaded.
        /// It stays null otherwise, and Dispose(true) disposes it.
        /// </summary>
        private Mutex _globalUniqueInstanceLock;
        /// <summary>
        /// Client id that DoInitialize passes to ConnectClient. UnloadIntegrationService and
        /// DoDispose pass the same value to DisconnectClient.
        /// </summary>
        private readonly Guid _integrationServiceGuid = new Guid("9140600a-58f1-4b43-bc36-675a926c9e2a");
        private IHeadsetIntegrationContext _integrationContext;

        /// <summary>
        /// Dispose(bool) sets this to its disposing argument. Once it is true, Initialize returns
        /// false and later Dispose calls return at once.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// True only after ConnectClient reported success. UnloadIntegrationService and DoDispose
        /// both check it before setting the client state to Invalid and calling DisconnectClient,
        /// so a service that never connected is not disconnected.
        /// </summary>
        private bool _connectedToIntegrationService;
        /// <summary>
        /// Cached hook state. The IsOffHook setter copies it to the device. SelectActiveDevice,
        /// LockActiveDevice and UnlockActiveDevice write the field directly to reset it without
        /// going through the setter.
        /// </summary>
        private bool _isOffHook;
        /// <summary>
        /// Focus flag read from the integration service when it connects and refreshed on
        /// FocusChanged. In this class it is only logged.
        /// </summary>
        private bool _isInFocus;
        /// <summary>
        /// Backing field that the private IsFunctional setter writes. DoInitialize sets it from
        /// whether the device service loaded, and Dispose clears it.
        /// </summary>
        private bool _initializedSuccess;

        /// <summary>
        /// Assigned only after DoInitialize has wired the device add and remove handlers and tried
        /// to select a device. A non-null value therefore means the device service loaded, and the
        /// end of DoInitialize computes IsFunctional from it.
        /// </summary>
        private IDeviceService _deviceService;
        private IIntegrationService _integrationService;
        /// <summary>
        /// Known devices in arrival order, and SelectActiveDevice takes the first one. DoInitialize
        /// replaces the list with the service's AvailableDevices. The list becomes null after a
        /// failed load or in DoDispose, which is why it is read with null-conditional operators.
        /// </summary>
        private List<IHidTelephonyDevice> _devices;
        /// <summary>
        /// The device that receives commands and whose events are subscribed. ReleaseActiveDevice
        /// and DoDispose take it with Interlocked.Exchange, so only one caller receives the old
        /// reference and detaches its handlers.
        /// </summary>
        private IHidTelephonyDevice _activeDevice;
        /// <summary>
        /// _deviceListLock guards changes to the membership of _devices. _activeDeviceLock
        /// serializes locking, unlocking and releasing the active device. A C# lock can be
        /// re-entered on the same thread, so ReleaseActiveDevice can take _activeDeviceLock again
        /// when called from code that already holds it.
        /// </summary>
        private readonly object _deviceListLock = new object();
        private readonly object _activeDeviceLock = new object();

        /// <summary>
        /// SendHeadsetActionEvent raises this for button presses. DoDispose sets it to null, so no
        /// subscriber is notified of anything raised after teardown.
        /// </summary>
        public event EventHandler<HeadsetActionEventArgs> HeadsetEvent;

        /// <summary>
        /// Sets up only logging, empty collections and the synchronization context; no device or
        /// integration service is contacted until Initialize. The log writer is forced to the
        /// Diagnostic level whatever the configuration says.
        /// </summary>
        public Jabra()
        {
            _log = Platform.Current.GetLogWriter(JabraHealthDomainId);
            _log.Level = Welnolin.Log.LogLevel.Diagnostic;
            if (_log.IsVerboseEnabled)
                _log.Verbose("Jabra HID integration setup.");

            _deviceService = null;
            _integrationService = null;
            _devices = new List<IHidTelephonyDevice>();
            _activeDevice = null;
            _calls = new Dictionary<string, HeadsetCallInfo>();

            // The context is named after the health domain. Initialize, every call operation,
            // button handling and Dispose later post their work here.
            _syncContext = Platform.Current.CreateSynchronizationContext(Welnolin.Threading.SynchronizationContextKind.AffinityBased, JabraHealthDomainId);
        }

        /// <summary>
        /// Gets a boolean indicating if this object has completed its initialization. This means that it has ran thru the <see cref="Initialize"/> once. It is no guarantee that it is actually functional.
        /// </summary>
        public bool HasInitialized { get; private set; }

        /// <summary>
        /// Gets a boolean indicating if this is functional and ready to accept starting actions.
        /// </summary>
        public bool IsFunctional
        {
            get
            {
                // All three must hold: Initialize has run to completion, DoInitialize found the
                // device service, and a device is active now. Removing the last device makes this
                // false again without touching _initializedSuccess, and a device arriving later
                // makes it true again.
                return HasInitialized && _initializedSuccess && HasActiveDevice;
            }
            // Setting this writes only _initializedSuccess. The getter still combines it with
            // HasInitialized and HasActiveDevice, so assigning true does not by itself make the
            // property read true.
            private set
            {
                _initializedSuccess = value;
            }
        }
        /// <summary>
        /// Reads the field without a lock, so the answer can change right after it is read when a
        /// device is added, removed or released.
        /// </summary>
        public bool HasActiveDevice => _activeDevice != null;

        private bool IsOffHook
        {
            get { return _isOffHook; }
            set  // set hook state on change
            {
                // Only a real change reaches the device, and it goes to whatever _activeDevice is
                // at that moment. SetHookState ignores the request when there is no device, the
                // device lacks hook support, or the device is not locked, but the cached field is
                // updated in every case.
                if (value != _isOffHook)
                {
                    if (_log.IsVerboseEnabled)
                        _log.Verbose($"Updating IsOffHook from {_isOffHook} to {value}.");

                    _isOffHook = value;
                    SetHookState(_activeDevice, value, "IsOffHook property");
                }
            }
        }
        #region Handle known devices

        /// <summary>
        /// Called from OnDeviceAdded. A device already in the list, as judged by the Contains check
        /// with the device's Equals, is not added twice. When no device is active, selection runs
        /// again, and because SelectActiveDevice takes the first entry, the oldest known device is
        /// chosen, which is not necessarily the device that just arrived.
        /// </summary>
        private void AddDeviceToKnownDevices(IHidTelephonyDevice device)
        {
            if (device == null)
                return;

            lock (_deviceListLock)
            {
                if (!_devices.Contains(device))
                    _devices.Add(device);
            }

            if (_activeDevice == null)
            {
                if (_log.IsVerboseEnabled)
                    _log.Verbose("Since we does not have any current Active Device we will go ahead and attempt to select one now.");

                SelectActiveDevice();
            }
        }

        /// <summary>
        /// If the removed device is the active one, UnlockActiveDevice first returns it to idle and
        /// ReleaseActiveDevice then detaches it, both under _activeDeviceLock. After the list entry
        /// is removed, selection is tried if any devices remain. SelectActiveDevice returns false
        /// without any change while another device is still active, so removing a device that is
        /// not active leaves the current selection in place.
        /// </summary>
        private void RemoveDeviceToKnownDevices(IHidTelephonyDevice device)
        {
            if (device == null)
                return;

            lock (_activeDeviceLock)
            {
                if (_activeDevice?.Equals(device) == true)
                {
                    UnlockActiveDevice();
                    ReleaseActiveDevice();
                }
            }

            lock (_deviceListLock)
            {
                _devices.Remove(device);
            }

            if (_devices?.Any() == true)
            {
                _log.Info("Since we does not have any current Active Device we will go ahead and attempt to select one now.");

                SelectActiveDevice();
            }
        }

        #endregion

        #region Handle calls

        /// <summary>
        /// Adds or updates a call HeadSetCallInfo for callId
        /// </summary>
        private void AddCallId(string callId, bool inbound, string remoteAddress, string remoteName)
        {
            // A new call starts in Ringing whatever its direction. A call id that already exists
            // is left unchanged, so the first remote address and name are kept. Only the step from
            // zero to one call locks the device. Example: IncomingCall A and then IncomingCall B
            // give counts 1 and 2, and LockActiveDevice runs once.
            _log.Info($"AddCall('{callId}', '{remoteAddress}', '{remoteName}'). Call count is {_calls.Count}.");

            if (!_calls.ContainsKey(callId))
            {
                HeadsetCallInfo headsetCallInfo = new HeadsetCallInfo(callId, remoteAddress, remoteName, inbound)
                {
                    CallState = WPSPCallState.Ringing
                };
                _calls.Add(callId, headsetCallInfo);

                if (_calls.Count == 1)
                {
                    if (_log.IsVerboseEnabled)
                        _log.Verbose("Got first new call. Count is 1 so LockActiveDevice() is called.");

                    // LockActiveDevice may select a device lazily, and it resets the hook, ringer
                    // and busylight to off. Its result is not checked here, so the call stays
                    // tracked even when locking fails.
                    LockActiveDevice();
                }
            }
        }

        /// <summary>
        /// Updates and removes call from callId
        /// </summary>
        private void RemoveCallId(string callId)
        {
            // An unknown id does nothing. Example: with two calls, terminating one leaves a count
            // of 1 and the device untouched; terminating the second leaves 0, clears the hook flag
            // and unlocks the device.
            if (_calls.TryGetValue(callId, out HeadsetCallInfo headsetCallInfo))
            {
                _calls.Remove(callId);

                _log.Info($"RemoveCall('{callId}') '{headsetCallInfo.Address}', '{headsetCallInfo.Name}'. Call count is {_calls.Count}.");

                if (_calls.Any())
                {
                    if (_log.IsVerboseEnabled)
                    {
                        _log.Verbose("Still have active calls. Keeping IsOffHook and wont run UnlockingActiveDevice().");
                        foreach (KeyValuePair<string, HeadsetCallInfo> call in _calls)
                            _log.Verbose($"      {call}");
                    }
                }
                else
                {
                    if (_log.IsVerboseEnabled)
                        _log.Verbose("Has no more calls so setting IsOffHook=False and UnlockingActiveDevice().");

                    // The flag is cleared before the unlock because SetHookState ignores an
                    // unlocked device. The setter sends an on-hook command only if the cached flag
                    // was true.
                    IsOffHook = false;
                    UnlockActiveDevice();
                }
            }
        }

        /// <summary>
        /// Returns call HeadsetCallInfo from callId
        /// </summary>
        private HeadsetCallInfo CallInfoFromCallId(string callId)
        {
            // Returns null for an unknown id. UpdateCallInfoState then skips its update, and
            // DoMuteCall logs a warning.
            if (_calls.TryGetValue(callId, out HeadsetCallInfo headsetCallInfo))
                return headsetCallInfo;
            return null;
        }

        /// <summary>
        /// Updates the call info state for call from callId
        /// </summary>
        private void UpdateCallInfoState(string callId, WPSPCallState state)
        {
            // Unknown ids are ignored without logging. DoTerminateCall marks a call Disconnected
            // just before RemoveCallId drops it from the dictionary.
            var callInfo = CallInfoFromCallId(callId);
            if (callInfo != null)
            {
                callInfo.CallState = state;
                return;
            }
        }

        /// <summary>
        /// Only modifies state. 
        /// </summary>
        /// <param name="callId">CallId</param>
        /// <returns>True if call from callId has not yet been set to as answered.</returns>
        private bool CallIdAnswered(string callId)
        {
            // Returns false for an unknown id or for a call that is already connected.
            // DoAnsweredCall reports a repeated answer for the same call as a failure and leaves
            // the device unchanged.
            if (_calls.TryGetValue(callId, out HeadsetCallInfo headsetCallInfo) &&
                !headsetCallInfo.IsConnected)
            {
                headsetCallInfo.CallState = WPSPCallState.Connected;
                _log.Info($"CallIdAnswered('{callId}') '{headsetCallInfo.Address}', '{headsetCallInfo.Name}'. Call count is {_calls.Count}.");
                return true;
            }
            return false;
        }

        #endregion

        #region ActiveDevice handling

        /// <summary>
        /// Release actual and  references of the active device
        /// </summary>
        private bool ReleaseActiveDevice()
        {
            // The reference is cleared atomically before anything else, so HasActiveDevice turns
            // false at once and a second release finds null and returns false. The captured device
            // then loses its handlers, and the health domain is cleared, dropping its battery,
            // range and timeout reports. The device is not unlocked here;
            // RemoveDeviceToKnownDevices calls UnlockActiveDevice first.
            IHidTelephonyDevice localActiveDevice = Interlocked.Exchange(ref _activeDevice, null);
            if (localActiveDevice == null)
            {
                _log.Warn("Attempt to release active device ignored since no device is currently active.");
                return false;
            }

            lock (_activeDeviceLock)
            {
                try
                {
                    // Detach device event handlers:
                    localActiveDevice.ButtonInput -= OnActiveDevice_ButtonInput;
                    localActiveDevice.BatteryStatusChanged -= OnActiveDevice_BatteryStatusChanged;
                    localActiveDevice.StateChanged -= OnActiveDevice_StateChanged;

                    ClearHealth();
                    _log.Info($"Released Active Device '{localActiveDevice.AudioDeviceName}'.");
                    return true;
                }
                catch (Exception ex)
                {
                    _log.Error("Exception when releasing active device.", ex);
                }

                return false;
            }
        }

        /// <summary>
        /// Publishes the active device to the integration service. With a device, the client state
        /// becomes Idle and the device's audio name is reported as the input, output and
        /// call-control device. Without one, the state becomes Invalid and the three names are set
        /// to empty strings.
        /// </summary>
        private void NotifyIntegrationServiceOfActiveDevice()
        {
            // The service is copied to a local, so UnloadIntegrationService nulling the field
            // cannot change the reference between the null check and the writes below.
            IIntegrationService localIntegrationService = _integrationService;
            if (localIntegrationService == null)
            {
                // The device integration service has not been loaded and therefor
                // we do not need to update its integration state with information about the process state etc.
                return;
            }

            IHidTelephonyDevice localActiveDevice = _activeDevice;
            if (localActiveDevice == null)
            {
                localIntegrationService.ClientState = ClientStateId.Invalid;
                localIntegrationService.AudioInputDeviceName = string.Empty;
                localIntegrationService.AudioOutputDeviceName = string.Empty;
                localIntegrationService.CallControlDeviceName = string.Empty;
            }
            else
            {
                localIntegrationService.ClientState = ClientStateId.Idle;
                localIntegrationService.AudioInputDeviceName = localActiveDevice.AudioDeviceName;
                localIntegrationService.AudioOutputDeviceName = localActiveDevice.AudioDeviceName;
                localIntegrationService.CallControlDeviceName = localActiveDevice.AudioDeviceName;
            }
        }

        #endregion


        #region Handle functionality
        /// <summary>
        /// Clears this integration's health domain through the integration context. Before
        /// Initialize stores the context, it does nothing.
        /// </summary>
        private void ClearHealth()
        {
            _integrationContext?.HealthService.ClearDomain(JabraHealthDomainId);
        }

        /// <summary>
        /// Writes the timeout report as Error when show is true and as Ok otherwise, with the same
        /// title either way. Every caller in this class passes true after a posted worker did not
        /// answer within its wait.
        /// </summary>
        private void CommunicationWithHeadsetFailed(bool show)
        {
            string desc = "Timeout while communicating with jabra headset";
            HealthStatus status = HealthStatus.Ok;
            if (show)
                status = HealthStatus.Error;

            var report = new JabraHealthReport(HeadsetConnectionTimeoutHealthItemId)
            {
                Title = desc,
                State = status,
            };

            // Uses SetHealthState's default notification, unlike the range and battery items, which
            // pass displayNotification: false.
            _integrationContext?.HealthService.SetHealthState(
                JabraHealthDomainId,
                report);
        }

        /// <summary>
        /// Writes the range report as Warning with the out-of-range title, or as Ok with the
        /// within-range title, without a user notification. It runs when a device that supports
        /// range reporting is selected, and on every OutOfRange state event.
        /// </summary>
        private void NotifyOutOfRange(bool outOfRange)
        {
            string desc = Text.HeadsetWithinRange;
            HealthStatus status = HealthStatus.Ok;
            if (outOfRange)
            {
                desc = Text.HeadsetOutOfRange;
                status = HealthStatus.Warning;
            }

            var report = new JabraHealthReport(OutOfRangeHealthItemId)
            {
                Title = desc,
                State = status,
            };

            _integrationContext?.HealthService.SetHealthState(
                JabraHealthDomainId,
                report,
                displayNotification: false);
        }

        /// <summary>
        /// With no event, the battery is polled from the active device; with an event, its values
        /// are used. A level of 0, including a null polled status, writes nothing and leaves the
        /// earlier report in place. Charging outranks the low flag. Example: level 15, not
        /// charging, low set gives the percentage title with Warning; level 15 while charging gives
        /// the charging title with Ok.
        /// </summary>
        private void BatteryChangeEventArgsToHealth(BatteryChangeEventArgs e = null)
        {
            var level = 0;
            var isCharging = false;
            var isBatteryLow = false;
            // Copied once so the device cannot change between the null check and GetBatteryStatus.
            IHidTelephonyDevice localActiveDevice = _activeDevice;
            if (e == null &&
                localActiveDevice != null)
            {
                BatteryStatus status = localActiveDevice.GetBatteryStatus();
                level = status?.LevelInPercent ?? 0;

                // The charging and low flags are taken only when polling returned a non-zero
                // level, which matches the level check below.
                if (status != null && status.LevelInPercent != 0)
                {
                    isCharging = status.Charging;
                    isBatteryLow = status.BatteryLow;
                }
            }
            else if (e != null)
            {
                level = e.LevelInPercent;
                isCharging = e.Charging;
                isBatteryLow = e.BatteryLow;
            }

            if (level != 0)
            {
                string desc;
                HealthStatus status;
                if (isCharging)
                {
                    desc = Text.BatteryIsCharging;
                    status = HealthStatus.Ok;
                }
                else
                {
                    // The percentage text is a format string that receives the level as argument
                    // 0.
                    desc = string.Format(Text.BatteryIsAtProcent, level);
                    status = isBatteryLow ? HealthStatus.Warning : HealthStatus.Ok;
                }

                var report = new JabraHealthReport(BatteryStatusHealthItemId)
                {
                    Title = desc,
                    State = status,
                };

                _integrationContext?.HealthService.SetHealthState(
                    JabraHealthDomainId,
                    report,
                    displayNotification: false);
            }
        }

        /// <summary>
        /// Selects a device only when none is active; otherwise it logs a warning and returns
        /// false. The first entry in _devices becomes active and is reset to on hook, not ringing
        /// and busylight off. Its button, battery and state handlers are attached, its battery and
        /// range are reported to health, and then the integration service is told about it. Any
        /// exception is logged and returns false, possibly after _activeDevice was already
        /// assigned.
        /// </summary>
        private bool SelectActiveDevice()
        {
            try
            {
                // Throw out current active device (if any)
                IHidTelephonyDevice currentActiveDevice = _activeDevice;
                if (currentActiveDevice != null)
                {
                    _log.Warn($"Unable to LockActiveDevice() since device '{currentActiveDevice.AudioDeviceName}' has already been locked.");
                    return false;
                }

                lock (_deviceListLock)
                {
                    IHidTelephonyDevice newActiveDevice = _devices?.FirstOrDefault();
                    if (newActiveDevice == null)
                    {
                        _log.Warn("Failed to select and lock Active Device, no available devices found.");
                        return false;
                    }

                    // Assigned under _deviceListLock before the device is prepared. The reset
                    // helpers below each skip a device that is not locked, so whether they take
                    // effect depends on the device's lock state at this moment.
                    _activeDevice = newActiveDevice;
                    _log.Info($"Selected device '{newActiveDevice.AudioDeviceName}' with instance id '{newActiveDevice.DeviceInstanceId}', version '{newActiveDevice.FirmwareVersion}' and product-id '{newActiveDevice.ProductId}' as Active Device.");
                    if (_log.IsDebugEnabled)
                    {
                        _log.Debug($"     IsAudioLinkSupported = {newActiveDevice.IsAudioLinkSupported}");
                        _log.Debug($"     IsCommunicationLinkSupported = {newActiveDevice.IsCommunicationLinkSupported}");
                        _log.Debug($"     IsInBandRingerSupported = {newActiveDevice.IsInBandRingerSupported}");
                        _log.Debug($"     IsOutBandRingerSupported = {newActiveDevice.IsOutBandRingerSupported}");
                        _log.Debug($"     UseInBandRinger = {newActiveDevice.UseInBandRinger}");
                        _log.Debug($"     IsBatteryStatusSupported = {newActiveDevice.IsBatteryStatusSupported}");
                        _log.Debug($"     IsCallOnHoldSupported = {newActiveDevice.IsCallOnHoldSupported}");
                        _log.Debug($"     IsCallerIdSupported = {newActiveDevice.IsCallerIdSupported}");
                        _log.Debug($"     IsHookStateSupported = {newActiveDevice.IsHookStateSupported}");
                        _log.Debug($"     IsMessageWaitingSupported = {newActiveDevice.IsMessageWaitingSupported}");
                        _log.Debug($"     IsMicrophoneMuteSupported = {newActiveDevice.IsMicrophoneMuteSupported}");
                        _log.Debug($"     IsJackConnectionStateSupported = {newActiveDevice.IsJackConnectionStateSupported}");
                        _log.Debug($"     IsLineBusySupported = {newActiveDevice.IsLineBusySupported}");
                        _log.Debug($"     IsQDConnectionStateSupported = {newActiveDevice.IsQDConnectionStateSupported}");
                    }

                    // Initialize the device to a known state:
                    _isOffHook = false;
                    // The cached flag is reset directly rather than through the IsOffHook setter,
                    // so the explicit on-hook request that follows is made even when the cached
                    // value was already false.
                    SetHookState(newActiveDevice, false, "SelectActiveDevice()");
                    SetRinging(newActiveDevice, false);
                    SetBusyLightOn(newActiveDevice, false);

                    // Install device event handlers:
                    newActiveDevice.ButtonInput += OnActiveDevice_ButtonInput;
                    newActiveDevice.BatteryStatusChanged += OnActiveDevice_BatteryStatusChanged;
                    newActiveDevice.StateChanged += OnActiveDevice_StateChanged;

                    // Passing null makes the battery level come from polling the newly active
                    // device.
                    BatteryChangeEventArgsToHealth(null);
                    

                    if (newActiveDevice.IsOutOfRangeSupported)
                    {
                        NotifyOutOfRange(newActiveDevice.IsOutOfRange);
                    }

                    // Runs last, so the integration service receives the name of the device just
                    // chosen. Until DoInitialize stores a connected service, it does nothing.
                    NotifyIntegrationServiceOfActiveDevice();
                }

                return true;
            }
            catch (Exception ex)
            {
                _log.Error("Exception when selecting active device.", ex);
            }

            return false;
        }
        /// <summary>
        /// Selects a device lazily if none is active, then takes the device lock only when an
        /// integration service is connected. With no integration service it returns true without
        /// locking. A failed Lock releases the device, so the next attempt selects again. It is
        /// called when the first call is added and once in DoInitialize as a lock-then-unlock
        /// probe.
        /// </summary>
        private bool LockActiveDevice()
        {
            try
            {
                if (_log.IsVerboseEnabled)
                    _log.Verbose("LockActiveDevice()");

                if (_activeDevice == null)
                {
                    // Failed lazy initialization of active device, which
                    // already logs information about why this may have happened:
                    if (!SelectActiveDevice())
                        return false;
                }

                IIntegrationService localIntegrationService = _integrationService;
                IHidTelephonyDevice localActiveDevice = _activeDevice;

                if (localIntegrationService != null && localActiveDevice != null)
                {
                    lock (_activeDeviceLock)
                    {
                        if (!localActiveDevice.Lock())
                        {
                            _log.Warn($"  Failed to lock Active Device '{localActiveDevice.AudioDeviceName}'.");

                            // We failed to lock the device, no point in continuing with this one:
                            ReleaseActiveDevice();
                            return false;
                        }
                        _log.Info($"  Successfully locked Active Device '{localActiveDevice.AudioDeviceName}'.");
                        if (_log.IsVerboseEnabled)
                        {
                            _log.Verbose($"  IsOffHook={localActiveDevice.IsOffHook}");
                            _log.Verbose($"  IsRinging={localActiveDevice.IsRinging}");
                            _log.Verbose($"  IsLineBusy={localActiveDevice.IsLineBusy}");
                            _log.Verbose($"  IsBusyLightOn={localActiveDevice.IsBusylightOn}");
                            _log.Verbose($"  IsCommunicationLinkOpen={localActiveDevice.IsCommunicationLinkOpen}");
                            _log.Verbose($"  IsAudioLinkOpen={localActiveDevice.IsAudioLinkOpen}");
                            _log.Verbose($"  IsInFocus={localIntegrationService.IsInFocus}");
                        }

                        // Initialize the device to a known state:
                        _isOffHook = false;
                        // These resets run only after Lock has succeeded, because SetHookState,
                        // SetRinging and SetBusyLightOn each skip a device that is not locked.
                        SetHookState(localActiveDevice, false, "LockActiveDevice()");
                        SetRinging(localActiveDevice, false);
                        SetBusyLightOn(localActiveDevice, false);

                        if (_log.IsVerboseEnabled)
                            _log.Verbose("LockActiveDevice() DONE");
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                _log.Error("Error when locking active device", ex);
            }

            return false;
        }

        /// <summary>
        /// Returns false with a warning when no device is active or the device is not locked, so a
        /// second unlock only logs. Before Unlock, it puts the device on hook if needed, clears the
        /// cached flag, stops ringing, turns the busylight off and takes the call off hold. Those
        /// helpers ignore an unlocked device, so this is the last point at which they can reset it.
        /// Everything runs under _activeDeviceLock.
        /// </summary>
        private bool UnlockActiveDevice()
        {
            lock (_activeDeviceLock)
            {
                IHidTelephonyDevice localActiveDevice = _activeDevice;
                if (localActiveDevice == null)
                {
                    _log.Warn("Unable to UnlockActiveDevice() since no device is currently set to Active.");
                    return false;
                }

                if (!localActiveDevice.IsLocked)
                {
                    _log.Warn("Unable to Unlock Active Device since it's currently not locked.");
                    return false;
                }

                // Put the device back to a known state:
                if (localActiveDevice.IsOffHook)
                    SetHookState(localActiveDevice, false, "UnlockActiveDevice()");
                _isOffHook = false;
                SetRinging(localActiveDevice, false);
                SetBusyLightOn(localActiveDevice, false);
                SetNotHeld(localActiveDevice);
                _log.Info($"Active device '{localActiveDevice.AudioDeviceName}' unlocked.");
                if (_log.IsVerboseEnabled)
                {
                    _log.Verbose($"  IsOffHook={localActiveDevice.IsOffHook}");
                    _log.Verbose($"  IsRinging={localActiveDevice.IsRinging}");
                    _log.Verbose($"  IsLineBusy={localActiveDevice.IsLineBusy}");
                    _log.Verbose($"  IsBusyLightOn={localActiveDevice.IsBusylightOn}");
                    _log.Verbose($"  IsCommunicationLinkOpen={localActiveDevice.IsCommunicationLinkOpen}");
                    _log.Verbose($"  IsAudioLinkOpen={localActiveDevice.IsAudioLinkOpen}");
                }
                localActiveDevice.Unlock();
            }

            return true;
        }

        #endregion

        #region Active device operation

        /// <summary>
        /// Returns true only when a ringer command was sent. The checks run in order: a device
        /// exists, it is locked, its ringer state differs from the request, and the request is not
        /// to start ringing while the cached IsOffHook flag is true. A request to stop ringing is
        /// not blocked by the hook flag. Exceptions from the device are logged and return false.
        /// </summary>
        private bool SetRinging(IHidTelephonyDevice activeDevice, bool newRingState, string callerId = "")
        {
            try
            {
                if (activeDevice == null)
                {
                    _log.Info($"SetRinging({newRingState}, '{callerId}') ignored since we dont have an active device!");
                    return false;
                }

                bool isLocked = activeDevice.IsLocked;
                bool isRinging = activeDevice.IsRinging;
                if (!isLocked)
                {
                    if (_log.IsVerboseEnabled)
                        _log.Verbose("  Ignored since active device is NOT locked.");

                    return false;
                }

                if (isRinging == newRingState)
                {
                    if (_log.IsVerboseEnabled)
                        _log.Verbose("  Ignored since device IsRinging value is the same.");

                    return false;
                }

                if (IsOffHook && newRingState)
                {
                    if (_log.IsVerboseEnabled)
                        _log.Verbose($"  SetRinging({newRingState}, '{callerId}') ignored since IsOffHook is currently {IsOffHook}.");

                    return false;
                }

                if (_log.IsVerboseEnabled)
                    _log.Verbose($"SetRinging({newRingState}, '{callerId}')");

                // Any() on a string tests for at least one character, so a null or empty caller id
                // takes the plain SetRinger path, as does a device without caller-id support.
                if (callerId?.Any() == true &&
                    activeDevice.IsCallerIdSupported)
                    activeDevice.SetRinger(newRingState, callerId);
                else
                    activeDevice.SetRinger(newRingState);

                return true;
            }
            catch (Exception ex)
            {
                _log.Error("EXCEPTION in SetRinging", ex);
            }

            return false;
        }

        /// <summary>
        /// Without shouldForceLock, the device must already be locked. With it, an unlocked device
        /// is locked just for the mute command. A device that lacks mute support, or whose mute
        /// state already matches, returns false before any lock is taken. MuteCall calls this
        /// without forcing; the MicMute button forces it.
        /// </summary>
        private bool SetMicrophoneMuted(IHidTelephonyDevice activeDevice, bool muted, bool shouldForceLock = false)
        {
            try
            {
                _log.Info($"SetMicrophoneMuted(mute: {muted}, forceLock: {shouldForceLock})");
                if (activeDevice == null)
                {
                    if (_log.IsVerboseEnabled)
                        _log.Verbose("  Ignored since Active Device is NULL.");
                    return false;
                }

                bool isLocked = activeDevice.IsLocked;
                if (!isLocked && !shouldForceLock)
                {
                    if (_log.IsVerboseEnabled)
                        _log.Verbose("  Ignored since device is NOT locked.");

                    return false;
                }

                if (!activeDevice.IsMicrophoneMuteSupported)
                {
                    if (_log.IsVerboseEnabled)
                        _log.Verbose("  Ignored since device does NOT support MicrophoneMute.");

                    return false;
                }

                if (activeDevice.IsMicrophoneMuted == muted)
                {
                    if (_log.IsVerboseEnabled)
                        _log.Verbose("  Ignored since device IsMicrophoneMuted value is the same.");

                    return false;
                }
                // Hack: shouldForceLock
                // Connects as a temporary lock on the device if it isn't locked by another (?) process earlier:
                bool shouldReleaseLocalLock = false;
                // shouldReleaseLocalLock records whether this call took the lock itself, so the
                // Unlock below releases only that temporary lock and never one held for an active
                // call.
                if (shouldForceLock && !activeDevice.IsLocked)
                    shouldReleaseLocalLock = activeDevice.Lock();

                if (activeDevice.IsLocked)
                {
                    if (_log.IsVerboseEnabled)
                        _log.Verbose($"SetMicrophoneMuted({muted}) -> Before set mute state");

                    activeDevice.SetMicrophoneMuted(muted);
                    if (_log.IsVerboseEnabled)
                        _log.Verbose($"SetMicrophoneMuted({muted}) -> After set mute state");
                }

                if (shouldReleaseLocalLock)
                {
                    activeDevice.Unlock();
                }

                return true;
            }
            catch (Exception ex)
            {
                _log.Error("EXCEPTION in SetMicrophoneMuted", ex);
                return false;
            }
        }

        /// <summary>
        /// Switch on hold state
        /// </summary>
        /// <param name="activeDevice">Param can be null</param>
        /// <param name="onHold"></param>
        /// <param name="shouldForceLock"></param>
        private bool SetHoldState(IHidTelephonyDevice activeDevice, bool onHold, string source, bool shouldForceLock = false)
        {
            // Checks that the device exists, that it is locked unless shouldForceLock is set, and
            // that it supports hold. It then hands over to SetOnHold or SetNotHeld, which do the
            // no-change check and the temporary forced lock. Returns true once it has handed over,
            // whether or not a hold command was sent; exceptions are logged and return false.
            try
            {
                if (_log.IsVerboseEnabled)
                    _log.Verbose($"SetHoldState(onHold: {onHold}, forceLock: {shouldForceLock}) source '{source}'.");

                if (activeDevice == null)
                {
                    if (_log.IsVerboseEnabled)
                        _log.Verbose("  Ignored since Active Device is NULL.");
                    return false;
                }

                bool isLocked = activeDevice.IsLocked;
                if (!isLocked && !shouldForceLock)
                {
                    if (_log.IsVerboseEnabled)
                        _log.Verbose("  Ignored since active device is NOT locked.");
                    return false;
                }

                if (!activeDevice.IsCallOnHoldSupported)
                {
                    if (_log.IsVerboseEnabled)
                        _log.Verbose("  Ignored since active device does NOT support OnHoldState.");
                    return false;
                }

                if (onHold)
                    SetOnHold(activeDevice, shouldForceLock);
                else
                    SetNotHeld(activeDevice, shouldForceLock);

                return true;
            }
            catch (Exception ex)
            {
                _log.Error("EXCEPTION in SetHoldState", ex);
            }
            return false;
        }

        /// <summary>
        /// Skips a device that is already on hold. With shouldForceLock, an unlocked device gets a
        /// temporary lock that is released after SetCallOnHold(true); without it, an unlocked
        /// device only produces a log entry. DoHoldCall calls this without forcing, so hold reaches
        /// the device only while a call keeps it locked.
        /// </summary>
        private void SetOnHold(IHidTelephonyDevice activeDevice, bool shouldForceLock = false)
        {
            if (activeDevice == null)
            {
                _log.Info($"Ignoring SetOnHold({shouldForceLock}) because there is no Active Device");
                return;
            }

            if (activeDevice.IsOnHold)
            {
                if (_log.IsVerboseEnabled)
                    _log.Verbose($"Failed to SetOnHold({shouldForceLock}) since Active device was already on hold.");
                return;
            }

            _log.Info($"SetOnHold(forceLock: {shouldForceLock})");

            bool shouldReleaseLocalLock = false;
            if (shouldForceLock && !activeDevice.IsLocked)
            {
                if (_log.IsVerboseEnabled)
                    _log.Verbose("Locking device to forcelock.");
                shouldReleaseLocalLock = activeDevice.Lock();
            }
            
            if (activeDevice.IsLocked)
            {
                activeDevice.SetCallOnHold(true);
            }
            else
            {
                _log.Info($"Failed to set SetOnHold({shouldForceLock}) b.c.o failure to lock Active device..");
            }

            if (shouldReleaseLocalLock)
            {
                activeDevice.Unlock();
                if (_log.IsVerboseEnabled)
                    _log.Verbose("Unlocking device to reset forcelock.");
            }
        }

        /// <summary>
        /// Leaves hold: a device not on hold is skipped, and otherwise SetCallOnHold(false) is sent
        /// under the existing lock or a temporary forced one. UnlockActiveDevice and DoResumeCall
        /// call this without forcing, and the Confirmation button path forces it.
        /// </summary>
        private void SetNotHeld(IHidTelephonyDevice activeDevice, bool shouldForceLock = false)
        {
            if (activeDevice == null)
            {
                _log.Info($"Ignoring SetNotHeld({shouldForceLock}) because there is no Active Device");
                return;
            }

            if (!activeDevice.IsOnHold)
            {
                if (_log.IsVerboseEnabled)
                    _log.Verbose("  since Active device OnHold value is already the same.");

                return;
            }

            _log.Info($"SetNotHeld(forceLock: {shouldForceLock})");

            bool shouldReleaseLocalLock = false;
            if (shouldForceLock && !activeDevice.IsLocked)
            {
                if (_log.IsVerboseEnabled)
                    _log.Verbose("Locking device to forcelock.");
                shouldReleaseLocalLock = activeDevice.Lock();
            }

            if (activeDevice.IsLocked)
            {
                activeDevice.SetCallOnHold(false);
            }
            else
            {
                _log.Info($"Failed to set SetNotHeld(forceLock: {shouldForceLock}).");
                if (_log.IsVerboseEnabled)
                    _log.Verbose("  since Active device is NOT locked.");
            }

            if (shouldReleaseLocalLock)
            {
                activeDevice.Unlock();
                if (_log.IsVerboseEnabled)
                    _log.Verbose("Unlocking device to reset forcelock.");
            }
        }




        /// <summary>
        /// The device must be locked even when shouldForceLock is true; the flag is passed
        /// unchanged to SetOffHook or SetOnHook. A null device, or one without hook support, is
        /// also rejected. Returns true once either helper ran, whether or not it sent a command.
        /// </summary>
        private bool SetHookState(IHidTelephonyDevice activeDevice, bool offHook, string source, bool shouldForceLock = false)
        {
            try
            {
                _log.Info($"SetHookState(offHook: {(offHook ? "OffHook" : "OnHook")}, forceLock: {shouldForceLock}) source: '{source}'");
                if (activeDevice == null)
                {
                    if (_log.IsVerboseEnabled)
                        _log.Verbose("  Ignored since Active Device is NULL.");
                    return false;
                }

                if (!activeDevice.IsHookStateSupported)
                {
                    if (_log.IsVerboseEnabled)
                        _log.Verbose("  Ignored since device does NOT support HookState.");

                    return false;
                }

                if (!activeDevice.IsLocked)
                {
                    if (_log.IsVerboseEnabled)
                        _log.Verbose("  Ignored since device is NOT locked.");

                    return false;
                }

                if (offHook)
                    SetOffHook(activeDevice, shouldForceLock);
                else
                    SetOnHook(activeDevice, shouldForceLock);

                return true;
            }
            catch (Exception ex)
            {
                _log.Error("EXCEPTION in SetHookState", ex);
            }

            return false;
        }

        /// <summary>
        /// Sends SetHookState(false) only when the device reports off hook and is locked, either
        /// already or through a temporary forced lock that is released afterwards.
        /// </summary>
        private void SetOnHook(IHidTelephonyDevice activeDevice, bool shouldForceLock = false)
        {
            if (activeDevice == null)
            {
                _log.Info($"Ignoring SetOnHook(forceLock: {shouldForceLock}) because there is no Active Device");
                return;
            }

            _log.Info($"SetOnHook(forceLock: {shouldForceLock})");

            bool isLocked = activeDevice.IsLocked;
            bool shouldReleaseLocalLock = false;
            if (shouldForceLock && !isLocked)
            {
                if (_log.IsVerboseEnabled)
                    _log.Verbose("Locking device to forcelock.");
                shouldReleaseLocalLock = activeDevice.Lock();
            }

            if (activeDevice.IsLocked)
            {
                if (activeDevice.IsOffHook)
                {
                    activeDevice.SetHookState(false);
                }
            }
            else
            {
                _log.Warn($"Failed to set SetOnHook(forceLock: {shouldForceLock}) since Active device is NOT locked..");
            }

            if (shouldReleaseLocalLock)
            {
                activeDevice.Unlock();
                if (_log.IsVerboseEnabled)
                    _log.Verbose("Unlocking device to reset forcelock.");
            }
        }




        /// <summary>
        /// Skips a device that already reports off hook. The command is sent when the device was
        /// locked on entry, using the value captured in isLocked, or when this call's own forced
        /// Lock succeeded. The temporary lock is released after the command.
        /// </summary>
        private void SetOffHook(IHidTelephonyDevice activeDevice, bool forceLock = false)
        {
            if (activeDevice == null)
            {
                _log.Info($"Ignoring SetOffHook(forced={forceLock}) because there is no Active Device");
                return;
            }

            if (activeDevice.IsOffHook)
            {
                _log.Info($"Ignoring SetOffHook(forced={forceLock}) since the device OffHook value is already the same");
                return;
            }

            _log.Info($"SetOffHook(forceLock: {forceLock})");

            // Better not forcelock, b.c. if the Active device has a call and another headset is used to activate it , we will allow it
            // if Agent picks up another headset by intentional or unintentionally...
            bool isLocked = activeDevice.IsLocked;
            bool shouldReleaseLocalLock = false;
            if (forceLock && !isLocked)
            {
                if (_log.IsVerboseEnabled)
                    _log.Verbose("Locking device to forcelock.");
                shouldReleaseLocalLock = activeDevice.Lock();
            }

            if (isLocked || shouldReleaseLocalLock)
            {
                activeDevice.SetHookState(true);
            }
            else
            {
                _log.Info($"Failed to set SetOffHook(forceLock: {forceLock}) since Active device is NOT locked.");
            }

            if (shouldReleaseLocalLock)
            {
                activeDevice.Unlock();
                if (_log.IsVerboseEnabled)
                    _log.Verbose("Unlocking device to reset forcelock.");
            }
        }

        /// <summary>
        /// A busylight command is sent only for an existing, locked device that supports the
        /// busylight and whose light differs from the request. Any failed check logs at Info, and
        /// the specific reason is logged only at verbose level. There is no forced-lock option, so
        /// the light changes only while the device is locked.
        /// </summary>
        private bool SetBusyLightOn(IHidTelephonyDevice activeDevice, bool state)
        {
            try
            {
                if (activeDevice == null ||
                    !activeDevice.IsLocked ||
                    !activeDevice.IsSetBusylightSupported ||
                    activeDevice.IsBusylightOn == state)
                {
                    _log.Info($"SetBusyLightOn(on: {state}) ignored.");
                    if (_log.IsVerboseEnabled)
                    {
                        if (activeDevice == null)
                            _log.Verbose("  Ignored since there is no active Device.");
                        else if (!activeDevice.IsLocked)
                            _log.Verbose("  Ignored since device is NOT locked.");
                        else if (!activeDevice.IsSetBusylightSupported)
                            _log.Verbose("  Ignored since device does NOT support BusyLight.");
                        else if (activeDevice.IsBusylightOn == state)
                            _log.Verbose("  Ignored since the device IsBusylightOn value is already the same.");
                    }

                    return false;
                }

                if (_log.IsVerboseEnabled)
                    _log.Verbose($"SetBusyLightOn(on: {state})");

                activeDevice.SetBusylightState(state);
                return true;
            }
            catch (Exception ex)
            {
                _log.Error("EXCEPTION in SetBusyLightOn", ex);
                return false;
            }
        }

        /// <summary>
        /// Opens or closes the device's audio link. Unless shouldForceLock is set, the device must
        /// be locked; it must support the audio link and differ from the requested state.
        /// DoIncomingCall, DoOutgoingCall and DoStartSoundPlayback force the link open,
        /// DoStopSoundPlayback forces it closed when no calls remain, and the AudioLink state event
        /// passes the reported value without forcing.
        /// </summary>
        private bool SetAudioLinkState(IHidTelephonyDevice activeDevice, bool audioLinkState, bool shouldForceLock = false)
        {
            try
            {
                _log.Info($"SetAudioLinkState(newState: {audioLinkState}, forceLock: {shouldForceLock})");
                if (activeDevice == null)
                {
                    if (_log.IsVerboseEnabled)
                        _log.Verbose("  Ignored since Active Device is NULL.");
                    return false;
                }

                bool isLocked = activeDevice.IsLocked;
                if (!isLocked && !shouldForceLock)
                {
                    if (_log.IsVerboseEnabled)
                        _log.Verbose("  Ignored since device is NOT locked.");

                    return false;
                }

                if (!activeDevice.IsAudioLinkSupported)
                {
                    if (_log.IsVerboseEnabled)
                        _log.Verbose("  Ignored since device does NOT support AudioLinkState.");

                    return false;
                }

                if (activeDevice.IsAudioLinkOpen == audioLinkState)
                {
                    if (_log.IsVerboseEnabled)
                        _log.Verbose("  Ignored since the device IsAudioLinkOpen value is already the same.");

                    return false;
                }

                bool shouldReleaseLocalLock = false;
                if (shouldForceLock && !isLocked)
                {
                    if (_log.IsVerboseEnabled)
                        _log.Verbose("Locking device due to forcelock.");

                    shouldReleaseLocalLock = activeDevice.Lock();
                }

                if (isLocked || shouldReleaseLocalLock)
                {
                    activeDevice.SetAudioLinkState(audioLinkState);
                }
                else
                {
                    _log.Info($"Failed to set SetAudioLinkState(newState: {audioLinkState}, forceLock: {shouldForceLock}).");
                    if (_log.IsVerboseEnabled)
                        _log.Verbose("  since Active device is NOT locked.");
                }

                if (shouldReleaseLocalLock)
                {
                    activeDevice.Unlock();
                    if (_log.IsVerboseEnabled)
                        _log.Verbose("Unlocking device to reset forcelock.");
                }

                return true;
            }
            catch (Exception ex)
            {
                _log.Error("EXCEPTION in SetAudioLinkState", ex);
            }

            return false;
        }


        /// <summary>
        /// There is no forced lock: the device must already be locked, support the communication
        /// link, and differ from the requested state. Its only caller is the CommunicationLink
        /// state event, which passes back the value the device reported; DoDispose closes the link
        /// by calling the device directly.
        /// </summary>
        private bool SetCommunicationLinkState(IHidTelephonyDevice activeDevice, bool commlinkOpen)
        {
            try
            {
                if (activeDevice == null)
                {
                    _log.Warn($"SetCommunicationLinkState({commlinkOpen}) ignored since Active Device is NULL..");
                    return false;
                }

                if (!activeDevice.IsLocked)
                {
                    _log.Warn($"SetCommunicationLinkState({commlinkOpen}) Ignored since active device is NOT locked..");
                    return false;
                }

                if (!activeDevice.IsCommunicationLinkSupported)
                {
                    _log.Warn($"SetCommunicationLinkState({commlinkOpen}) Ignored since device does NOT support CommunicationLinkState..");
                    return false;
                }

                if (activeDevice.IsCommunicationLinkOpen == commlinkOpen)
                {
                    _log.Info($"SetCommunicationLinkState({commlinkOpen}) ignored since the device IsCommunicationLinkOpen value is already the same.");
                    return false;
                }

                _log.Info($"SetCommunicationLinkState({commlinkOpen})");
                activeDevice.SetCommunicationLinkState(commlinkOpen);
                return true;
            }
            catch (Exception ex)
            {
                _log.Error("EXCEPTION in SetCommunicationLinkState", ex);
            }

            return false;
        }

        /// <summary>
        /// Caller-id support is checked before the lock. The id is then sent under the existing
        /// lock or a temporary forced one. Both DoIncomingCall and DoOutgoingCall pass
        /// shouldForceLock true, so the id can reach a device that no call has locked yet, provided
        /// Lock succeeds. Returns true once the checks pass.
        /// </summary>
        private bool SetSetCallerId(IHidTelephonyDevice activeDevice, string callerId, bool shouldForceLock = false)
        {
            try
            {
                _log.Info($"SetSetCallerId(callerId: {callerId}, forceLock: {shouldForceLock})");
                if (activeDevice == null)
                {
                    if (_log.IsVerboseEnabled)
                        _log.Verbose("  Ignored since Active Device is NULL.");
                    return false;
                }

                if (!activeDevice.IsCallerIdSupported)
                {
                    if (_log.IsVerboseEnabled)
                        _log.Verbose("  Ignored since device does NOT support IsCallerIdSupported.");
                    return false;
                }

                bool isLocked = activeDevice.IsLocked;
                if (!isLocked && !shouldForceLock)
                {
                    if (_log.IsVerboseEnabled)
                        _log.Verbose("  Ignored since device is NOT locked.");
                    return false;
                }

                bool shouldReleaseLocalLock = false;
                if (shouldForceLock && !isLocked)
                {
                    if (_log.IsVerboseEnabled)
                        _log.Verbose("Locking device to forcelock.");
                    shouldReleaseLocalLock = activeDevice.Lock();
                }

                if (activeDevice.IsLocked)
                {
                    activeDevice.SetCallerId(callerId);
                }
                else
                {
                    _log.Info($"Failed to set SetSetCallerId(callerId: {callerId}, forceLock: {shouldForceLock}).");
                    if (_log.IsVerboseEnabled)
                        _log.Verbose("  since Active device is NOT locked.");
                }

                if (shouldReleaseLocalLock)
                {
                    activeDevice.Unlock();
                    if (_log.IsVerboseEnabled)
                        _log.Verbose("Unlocking device to reset forcelock.");
                }

                return true;
            }
            catch (Exception ex)
            {
                _log.Error("EXCEPTION in SetSetCallerId", ex);
            }

            return false;
        }
        #endregion

        /// <summary>
        /// Unloads IntegrationServices
        /// </summary>
        private void UnloadIntegrationService()
        {
            // Takes the service reference atomically, so a concurrent caller sees null. It
            // unsubscribes FocusChanged and, only when a connection was made, sets the client
            // state to Invalid and disconnects with the same client id. Exceptions are logged.
            // DoInitialize calls it when loading the service throws, and when the device service
            // did not load.
            try
            {
                IIntegrationService localIntegrationService = Interlocked.Exchange(ref _integrationService, null);
                if (localIntegrationService != null)
                {
                    localIntegrationService.FocusChanged -= OnIntegrationService_FocusChanged;

                    if (_connectedToIntegrationService)
                    {
                        _connectedToIntegrationService = false;
                        localIntegrationService.ClientState = ClientStateId.Invalid;
                        localIntegrationService.DisconnectClient(_integrationServiceGuid);
                    }
                }
            }
            catch (Exception ex)
            {
                _log?.Error("Failed to unload IntegrationService", ex);
            }
        }

        /// <summary>
        /// BeginInvoke runs each handler asynchronously on a thread-pool thread, not on
        /// _syncContext. It is called per handler, as it throws on a delegate with more than one
        /// target. EndInvoke is never called, so exceptions from a handler do not surface here.
        /// </summary>
        private void SendHeadsetActionEvent(HeadsetActionEventArgs e, object sender = null)
        {
            // A null argument is dropped. The handler is copied to a local before the null check,
            // so a concurrent unsubscribe cannot null it between the check and the loop. The
            // sender defaults to this instance, and every call in this class leaves it out.
            if (e == null)
            {
                return;
            }

            if (_log.IsVerboseEnabled)
                _log.Verbose($" <-- Sending Headset Action Event.  Action:{e.Action} - Parameter:{e.Parameter}");

            var handler = HeadsetEvent;
            if (handler == null)
            {
                return;
            }

            foreach (EventHandler<HeadsetActionEventArgs> subscriber in handler.GetInvocationList())
            {
                subscriber.BeginInvoke(sender ?? this, e, ar =>
                {
                }, null);
            }
        }

        #region IHeadsetController implementation

        /// <summary>
        /// Reading this property has a side effect. The first read that creates the named mutex
        /// stores it in _globalUniqueInstanceLock and returns false. A read that finds the mutex
        /// already existing, or that fails to create it, returns true. Reading it twice on the same
        /// instance therefore gives false and then true, so a second Initialize on one instance is
        /// refused.
        /// </summary>
        private bool IsIntegrationAlreadyLoaded
        {
            get
            {
                try
                {
                    // Passing true asks for ownership when the mutex is created. createdNew
                    // reports whether this call made the mutex or opened one that already existed.
                    Mutex mutex = new Mutex(true, "GLOBAL_JABRA_LOCK", out bool createdNew);
                    if (createdNew)
                    {
                        // Global lock is active, that means this is the first one, and will be responsible with the headset. Only one (desktop wide) instance may be active!
                        _globalUniqueInstanceLock = mutex;
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    _log.Error("Error when creating named mutex GLOBAL_JABRA_LOCK", ex);
                }

                return true;
            }
        }

        /// <summary>
        /// Refused after Dispose, or when another instance holds the mutex. The integration context
        /// is stored and the health domain pre-registered before the worker is posted, because the
        /// health helpers it calls read _integrationContext. On a timeout, the health error is
        /// raised and whatever state.Success holds at that moment is returned.
        /// </summary>
        public bool Initialize(IHeadsetIntegrationContext integrationContext)
        {
            if (_disposed)
            {
                return false;
            }

            if (IsIntegrationAlreadyLoaded)
            {
                _log.Info("Unable to initialize integration since it has already been locked by another application instance.");
                return false;
            }

            _integrationContext = integrationContext;
            integrationContext.HealthService.PreRegisterDomain(JabraHealthDomainId, JabraHealthDomainId);

            _log.Info("Initializing jabra headset");
            InitializerState state = new InitializerState();
            _syncContext.Post(DoInitialize, state);

            // The wait limit is 10 here, 5 for the call operations and 3 for Dispose. An expired
            // wait does not cancel the posted worker.
            if (state.WaitForResponse(10))
            {
                if (state.Success)
                {
                    _log.Info("Successfully initialized Jabra headset");
                }
                else
                {
                    _log.Warn("Failed to initialize jabra headset");
                }
            }
            else
            {
                _log.Warn("Timeout while initializing Jabra headset");
                CommunicationWithHeadsetFailed(true);
            }

            return state.Success;
        }

        /// <summary>
        /// Runs on _syncContext, and the order matters. The device service is created, its devices
        /// are listed, handlers are attached and a device is selected before _deviceService is
        /// published. The integration service is connected next, and only then does the
        /// lock-then-unlock probe run, because LockActiveDevice locks only when an integration
        /// service exists. The result depends on whether the device service loaded, not on whether
        /// a device was found.
        /// </summary>
        private void DoInitialize(object state)
        {
            InitializerState initState = (InitializerState)state;

            if (_log.IsVerboseEnabled)
                _log.Verbose("Jabra HID integration initializing.");

            // Cleared first, so the properties read false while the worker runs.
            HasInitialized = false;
            IsFunctional = false;

            IDeviceService localDeviceService = null;
            try
            {
                localDeviceService = ServiceFactory.CreateDeviceService();
                if (localDeviceService != null)
                {
                    // The list is replaced wholesale with the service's current devices. The
                    // DeviceAdded and DeviceRemoved handlers attached next keep it current after
                    // that.
                    _devices = localDeviceService.AvailableDevices.ToList();
                    if (_log.IsVerboseEnabled)
                        foreach (IHidTelephonyDevice device in _devices)
                            _log.Verbose($"Device '{device.AudioDeviceName}' found.");

                    localDeviceService.DeviceAdded += OnDeviceAdded;
                    localDeviceService.DeviceRemoved += OnDeviceRemoved;

                    SelectActiveDevice();
                    _deviceService = localDeviceService;
                }
            }
            catch (Exception ex)
            {
                // On failure the handlers are detached, the list is set to null, and any device
                // selected before the exception is released, leaving no device service and no
                // active device.
                _log.Error("Failed loading Jabra DeviceService", ex);

                if (localDeviceService != null)
                {
                    localDeviceService.DeviceAdded -= OnDeviceAdded;
                    localDeviceService.DeviceRemoved -= OnDeviceRemoved;
                    localDeviceService = null;
                }
                _devices = null;

                ReleaseActiveDevice();
            }

            _log.Info("Loading integration service");
            try
            {
                _connectedToIntegrationService = false;
                IIntegrationService localIntegrationService = ServiceFactory.CreateIntegrationService();
                if (localIntegrationService != null)
                {
                    // The entry assembly's file version is reported as the client version. With no
                    // entry assembly, an empty path is passed instead. Any exception here is
                    // handled by the catch below, which unloads the service.
                    string fileVersion = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly()?.Location ?? "").FileVersion;
                    _log.Info("  Entry assembly fileversion: " + fileVersion);
                    _log.Info("Connecting to integrationservice");
                    // ConnectClient's result alone decides whether the service is kept in
                    // _integrationService.
                    _connectedToIntegrationService = localIntegrationService.ConnectClient(
                        _integrationServiceGuid,
                        "Welnolin LanbeNo",
                        new Version(fileVersion));

                    if (_connectedToIntegrationService)
                    {
                        _log.Info("Connected to integrationservice");
                        // The client starts as Invalid. NotifyIntegrationServiceOfActiveDevice
                        // later raises it to Idle when a device is active.
                        localIntegrationService.ClientState = ClientStateId.Invalid;
                        localIntegrationService.FocusChanged += OnIntegrationService_FocusChanged;
                        _isInFocus = localIntegrationService.IsInFocus;

                        _integrationService = localIntegrationService;
                        if (_log.IsVerboseEnabled)
                            _log.Verbose($"Integration service loaded: IsInFocus={_isInFocus}.");
                    }
                    else
                    {
                        _log.Warn("Unable to connect to Jabra Integration Service.");
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failed to load IntegrationService", ex);
                UnloadIntegrationService();
            }

            // Lock-then-unlock probe: LockActiveDevice resets the device to on hook, not ringing
            // and busylight off under a real lock, and UnlockActiveDevice releases it again. If
            // locking fails, the device is released and IsFunctional reads false because no device
            // is active.
            if (_activeDevice != null)
                if (LockActiveDevice())
                    UnlockActiveDevice();

            // If we have an integration service, update its integration state with information about the process state etc:
            if (_integrationService != null)
            {
                // A connected integration service without a device service is disconnected again,
                // so the service is not left connected for a client that has no device service.
                if (_deviceService == null)
                {
                    // The Jabra headset integration service was loaded but not the Jabra
                    // device service. This means that the Jabra headset integration is not
                    // functional:
                    UnloadIntegrationService();
                }
                else
                {
                    NotifyIntegrationServiceOfActiveDevice();
                }
            }

            HasInitialized = true;
            // Example: the device service loads but no headset is attached, so this is true, yet
            // IsFunctional stays false until a device arrives and AddDeviceToKnownDevices selects
            // it.
            IsFunctional = _deviceService != null; // This is the device SERVICE that we check
            initState.Success = IsFunctional;
        }

        /// <summary>
        /// Success carries the muted value rather than an operation result, so false covers not
        /// muted, not functional, a read error and a timeout. Only the timeout also raises the
        /// health error.
        /// </summary>
        public bool IsActiveDeviceMuted()
        {
            IsActiveDeviceMutedState state = new IsActiveDeviceMutedState();
            _syncContext.Post(DoIsActiveDeviceMuted, state);
            if (state.WaitForResponse(5))
            {
                if (state.Success)
                {
                    _log.Info("Successfully signaled IsActiveDeviceMuted");
                    return true;
                }
                else
                {
                    _log.Info("Either failed or got IsNotMuted as response");
                    return false;
                }
            }

            if (_log.IsVerboseEnabled)
                _log.Verbose("Timeout while waiting for response from IsActiveDeviceMuted");
            CommunicationWithHeadsetFailed(true);

            return false;
        }

        ///<inheritdoc/>
        public void DoIsActiveDeviceMuted(object state)
        {
            // Reads IsMicrophoneMuted from the active device when functional. With no device, when
            // not functional, or when the read throws, the answer is false.
            IsActiveDeviceMutedState localState = (IsActiveDeviceMutedState)state;
            try
            {
                if (IsFunctional)
                {
                    // Just return internal state since we might not be able to access inherited active device info at start up:
                    localState.Success = _activeDevice?.IsMicrophoneMuted ?? false;
                    return;
                }
            }
            catch (Exception ex)
            {
                _log.Error("Error when checking if active device is muted", ex);
            }
            localState.Success = false;
        }

        /// <summary>
        /// Posts DoMuteCall and waits with a limit of 5. A timeout logs a warning and raises the
        /// timeout health error; a reported result, success or failure, is only logged.
        /// </summary>
        public void MuteCall(string callId, bool mute)
        {
            MuteCallState state = new MuteCallState
            {
                CallId = callId,
                Mute = mute
            };

            _syncContext.Post(DoMuteCall, state);

            if (state.WaitForResponse(5))
            {
                if (state.Success)
                {
                    _log.Info($"Successfully handled mute state for: CallId: {callId}, Mute -> {mute}");
                    return;
                }
                _log.Warn($"Failed to change mute state for: CallId: {callId}, Mute -> {mute}");
                return;
            }
            else
                _log.Warn($"Timeout while trying to change mute state for: CallId: {callId}, Mute -> {mute}");

            CommunicationWithHeadsetFailed(true);
        }

        private void DoMuteCall(object state)
        {
            // Records the mute flag on the call when the id is known, then mutes the active device
            // without forcing a lock, so the device follows only while a call keeps it locked. An
            // unknown call id still mutes the device. Success is set to true on every path,
            // including when not functional and after an exception.
            MuteCallState localstate = (MuteCallState)state;
            try
            {
                _log.Info($"MuteCall(callId: '{localstate.CallId}', mute:{localstate.Mute})");
                if (IsFunctional)
                {
                    HeadsetCallInfo call = CallInfoFromCallId(localstate.CallId);
                    if (call == null)
                    {
                        _log.Warn($"MuteCall() : No call info found for CallId: {localstate.CallId}");
                    }

                    if (call != null)
                        call.IsMuted = localstate.Mute;

                    // NOTE: MuteCall() makes agent set mute status. But, if a(nother) headset
                    //       is used to unmute, it will be unmuted:
                    SetMicrophoneMuted(_activeDevice, localstate.Mute);
                }
                else
                {
                    if (_log.IsVerboseEnabled)
                        _log.Verbose($"Ignoring MuteCall(callId: '{localstate.CallId}', mute:{localstate.Mute}) because IsFunctional = false");
                }
            }
            catch (Exception ex)
            {
                _log.Error("Error while executing DoMuteCall()", ex);
            }
            localstate.Success = true;
        }

        /// <summary>
        /// Blocks the caller until DoIncomingCall reports or the wait limit of 5 expires; a timeout
        /// raises the health error.
        /// </summary>
        public void IncomingCall(string callId, string remoteAddress, string remoteName)
        {
            IncomingCallState state = new IncomingCallState
            {
                CallId = callId,
                RemoteAddress = remoteAddress,
                RemoteName = remoteName
            };

            _syncContext.Post(DoIncomingCall, state);

            if (state.WaitForResponse(5))
            {
                if (state.Success)
                {
                    _log.Info($"Successfully signalled incoming call state for, CallId: {callId}, RemoteAddress: {remoteAddress}, RemoteName: {remoteName}");
                    return;
                }
                _log.Warn($"Failed to signal incoming call state for, CallId: {callId}, RemoteAddress: {remoteAddress}, RemoteName: {remoteName}");
                return;
            }
            else
                _log.Warn($"Timeout while signalling Incoming call for, CallId: {callId}, RemoteAddress: {remoteAddress}, RemoteName: {remoteName}");

            CommunicationWithHeadsetFailed(true);
        }

        private void DoIncomingCall(object state)
        {
            // On a functional integration the steps run in order: force the audio link open,
            // register the call (locking the device if it is the first call), ring only while the
            // device is on hook, then send the caller id under a forced lock. Example: name '
            // Support ' with address '123' displays 'Support'; a whitespace name displays '123'.
            // When not functional it reports failure and leaves the device alone.
            IncomingCallState localstate = (IncomingCallState)state;
            string callId = localstate.CallId;
            string callerName = localstate.RemoteName;
            string callerNumber = localstate.RemoteAddress;

            IHidTelephonyDevice localActiveDevice = _activeDevice;
            if (_log.IsVerboseEnabled)
            {
                _log.Verbose($"IncomingCall(callId: '{callId}', Remote Address: '{callerNumber}', Remote Name: '{callerName}') Audiolink = {localActiveDevice?.IsAudioLinkOpen} Communicationlink = {localActiveDevice?.IsCommunicationLinkOpen}");
            }
			
            if (IsFunctional)
            {
                SetAudioLinkState(localActiveDevice, true, true);

                AddCallId(callId, true, callerNumber, callerName);

                string displayCaller = (!String.IsNullOrWhiteSpace(callerName) ? callerName.Trim() : callerNumber);
                // Comparing with == false skips ringing both when the device is off hook and when
                // there is no device, because the null-conditional then gives null.
                if (localActiveDevice?.IsOffHook == false)
                {
                    // SetRinging also refuses while the cached IsOffHook flag is true, so a second
                    // incoming call during an active call does not start the ringer.
                    SetRinging(localActiveDevice, true);
                    if (_log.IsVerboseEnabled)
                        _log.Verbose($"IsRinging: {localActiveDevice.IsRinging}, Audiolink: {localActiveDevice.IsAudioLinkOpen}, communicationlink: {localActiveDevice.IsCommunicationLinkOpen}");
                }
                // Forced, so the caller id is sent even when the device was not locked yet. The
                // temporary lock is released only if this call took it.
                SetSetCallerId(localActiveDevice, displayCaller, shouldForceLock: true);
                localstate.Success = true;
            }
            else
            {
                if (_log.IsVerboseEnabled)
                    _log.Verbose($"Ignoring IncomingCall(callId: '{callId}', Remote Address: '{callerNumber}', Remote Name: '{callerName}') because IsFunctional = false");
                localstate.Success = false;
            }
        }

        /// <summary>
        /// Same post-and-wait pattern as IncomingCall, with a limit of 5 and a health error on
        /// timeout.
        /// </summary>
        public void OutgoingCall(string callId, string remoteAddress, string remoteName)
        {
            OutgoingCallState state = new OutgoingCallState
            {
                CallId = callId,
                RemoteAddress = remoteAddress,
                RemoteName = remoteName
            };

            _syncContext.Post(DoOutgoingCall, state);
            if (state.WaitForResponse(5))
            {
                if (state.Success)
                {
                    _log.Info($"Successfully signalled outgoing call for, CallId: {callId}, remoteAddress: {remoteAddress}, remoteName: {remoteName}");
                    return;
                }
                _log.Warn($"Failed to signal outgoing call for, callId: {callId}, RemoteAddress: {remoteAddress}, RemoteName: {remoteName}");
                return;
            }
            else
                _log.Warn($"Timeout while signalling outgoingcall for, CallId: {callId}, remoteAddress: {remoteAddress}, remoteName: {remoteName}");

            CommunicationWithHeadsetFailed(true);
        }

        private void DoOutgoingCall(object state)
        {
            // Like DoIncomingCall, except that the call is registered as outbound and the device
            // is taken off hook instead of being rung. When not functional it reports failure.
            OutgoingCallState localstate = (OutgoingCallState)state;
            string callId = localstate.CallId;
            string remoteAddress = localstate.RemoteAddress;
            string remoteName = localstate.RemoteName;

            IHidTelephonyDevice localActiveDevice = _activeDevice;

            if (_log.IsVerboseEnabled)
            {
                _log.Verbose($"OutgoingCall(callId: '{callId}', remote Address: '{remoteAddress}', remote Name: '{remoteName}') Audiolink = {localActiveDevice?.IsAudioLinkOpen} Communicationlink = {localActiveDevice?.IsCommunicationLinkOpen}");
            }

            if (IsFunctional)
            {
                SetAudioLinkState(localActiveDevice, true, true);

                AddCallId(callId, false, remoteAddress, remoteName);

                string displayCaller = (!String.IsNullOrWhiteSpace(remoteName) ? remoteName.Trim() : remoteAddress);
                if (localActiveDevice?.IsOffHook == false)
                {
                    // The setter sends the off-hook command only when the cached flag was false.
                    // The explicit SetHookState that follows requests it again, and SetOffHook
                    // skips it when the device already reports off hook.
                    IsOffHook = true; // Setter calls SetHookState()
                    SetHookState(localActiveDevice, true, "OutgoingCall");
                    if (_log.IsVerboseEnabled)
                        _log.Verbose($"IsRinger = {localActiveDevice.IsRinging} Audiolink = {localActiveDevice.IsAudioLinkOpen} Communicationlink = {localActiveDevice.IsCommunicationLinkOpen}");
                }

                // Note: We dont know why, but setting callerID needs to be at this point (i.e. after SETHOOKSTATE(true)....Setting off- or on-hook after this point will discard the callerID...
                SetSetCallerId(localActiveDevice, displayCaller, shouldForceLock: true);
                localstate.Success = true;
            }
            else
            {
                if (_log.IsVerboseEnabled)
                    _log.Verbose($"Ignoring OutgoingCall(callId: '{callId}', Remote Address: '{remoteAddress}', Remote Name: '{remoteName}') because IsFunctional = false");

                localstate.Success = false;
            }
        }

        /// <summary>
        /// Posts DoAnsweredCall with a limit of 5. Unlike most operations, a timeout here only logs
        /// a warning and raises no health error.
        /// </summary>
        public void AnsweredCall(string callId)
        {
            AnsweredCallState state = new AnsweredCallState()
            {
                CallId = callId
            };

            _syncContext.Post(DoAnsweredCall, state);

            if (state.WaitForResponse(5))
            {
                if (state.Success)
                {
                    if (_log.IsVerboseEnabled)
                        _log.Verbose($"Successfully signaled AnsweredCall for: CallId {callId}");

                    return;
                }
                else
                    _log.Warn($"Failed to signal AnsweredCall for:  CallId {callId}");
            }
            else
                _log.Warn($"Timout while signalling AnsweredCall for: CallId {callId}");
        }

        private void DoAnsweredCall(object state)
        {
            // Only the first answer for a known call changes the device: the cached and device
            // hook state go off hook and the ringer stops. A repeated or unknown id, or no active
            // device, reports failure. When not functional, it reports success without touching
            // anything.
            AnsweredCallState localstate = (AnsweredCallState)state;
            string callId = localstate.CallId;

            if (_log.IsVerboseEnabled)
                _log.Verbose($"AnsweredCall(callId: '{callId}')");

            if (IsFunctional)
            {
                IHidTelephonyDevice localActiveDevice = _activeDevice;
                if (localActiveDevice != null)
                {
                    if (CallIdAnswered(callId))
                    {
                        string address = "";
                        if (_calls.TryGetValue(callId, out HeadsetCallInfo call))
                            address = call.Address;

                        // Off hook is set before the ringer stops. SetRinging blocks only a
                        // request to start ringing while off hook, so the stop still goes through,
                        // with the call's address as caller id where that is supported.
                        IsOffHook = true;
                        SetRinging(localActiveDevice, false, address);

                        localstate.Success = true;
                    }
                    else
                        localstate.Success = false;
                }
                else
                    localstate.Success = false;
            }
            else // no JabraSDK on local computer
            {
                if (_log.IsVerboseEnabled)
                    _log.Verbose($"Ignoring AnsweredCall(callId: '{callId}') because IsFunctional = false");

                localstate.Success = true;
            }
        }

        public void TerminateCall(string callId)
        {
            TerminateCallState state = new TerminateCallState()
            {
                CallId = callId
            };

            _syncContext.Post(DoTerminateCall, state);

            if (state.WaitForResponse(5))
            {
                if (state.Success)
                {
                    _log.Info($"Successfully signalled TerminateCall for, callId: {callId}");
                    return;
                }
                else
                {
                    _log.Warn($"Failed to signal TerminateCall for, callId: {callId}");
                    return;
                }
            }
            else
                _log.Warn($"Timeout while signalling TerminateCall for, callId: {callId}");

            CommunicationWithHeadsetFailed(true);
        }

        /// <summary>
        /// Not gated by IsFunctional. The call is marked Disconnected and removed, and removing the
        /// last call puts the device on hook and unlocks it. An unknown id changes nothing but
        /// still reports success.
        /// </summary>
        private void DoTerminateCall(object state)
        {
            TerminateCallState localState = (TerminateCallState)state;
            string callId = localState.CallId;

            if (_log.IsVerboseEnabled)
                _log.Verbose($"TerminateCall(callId: '{callId}')");

            UpdateCallInfoState(callId, WPSPCallState.Disconnected);
            RemoveCallId(callId);

            localState.Success = true;
        }

        public void HoldCall(string callId)
        {
            HoldCallState state = new HoldCallState()
            {
                CallId = callId
            };

            _syncContext.Post(DoHoldCall, state);

            if (state.WaitForResponse(5))
            {
                if (state.Success)
                {
                    _log.Info($"Successfully signalled HoldCall for, callId: {callId}");
                    return;
                }
                else
                {
                    _log.Warn($"Failed to signal HoldCall for, callId: {callId}");
                    return;
                }
            }
            else
                _log.Warn($"Timeout while signalling HoldCall for, callId: {callId}");

            CommunicationWithHeadsetFailed(true);
        }

        /// <summary>
        /// Marks the call Held and puts the device on hold without forcing a lock, so a device that
        /// no call has locked is left as it is. Success is reported without checking whether hold
        /// reached the device.
        /// </summary>
        private void DoHoldCall(object state)
        {
            HoldCallState localState = (HoldCallState)state;
            string callId = localState.CallId;

            if (_log.IsVerboseEnabled)
                _log.Verbose($"HoldCall(callId: '{callId}')");

            UpdateCallInfoState(callId, WPSPCallState.Held);

            SetOnHold(_activeDevice);

            localState.Success = true;
        }

        public void ResumeCall(string callId)
        {
            ResumeCallState state = new ResumeCallState()
            {
                CallId = callId
            };

            _syncContext.Post(DoResumeCall, state);

            if (state.WaitForResponse(5))
            {
                if (state.Success)
                {
                    _log.Info($"Successfully signalled ResumeCall for, callid: {callId}");
                    return;
                }
                else
                {
                    _log.Warn($"Failed to signal ResumeCall for, callId {callId}");
                    return;
                }
            }
            else
                _log.Warn($"Timeout while signalling ResumeCall for, callId: {callId}");

            CommunicationWithHeadsetFailed(true);
        }

        /// <summary>
        /// Marks the call Connected again and clears the device's hold without forcing a lock. Like
        /// DoHoldCall, it reports success without checking the device.
        /// </summary>
        private void DoResumeCall(object state)
        {
            ResumeCallState localState = (ResumeCallState)state;
            string callId = localState.CallId;

            if (_log.IsVerboseEnabled)
                _log.Verbose($"ResumeCall(callId: '{callId}')");

            UpdateCallInfoState(callId, WPSPCallState.Connected);

            // Only set on hold to false
            SetNotHeld(_activeDevice);

            localState.Success = true;
        }

        /// <summary>
        /// Only logged; logging on has no effect on the device.
        /// </summary>
        public void LoggedOn()
        {
            if (_log.IsVerboseEnabled)
                _log.Verbose("LoggedOn()");
        }

        /// <summary>
        /// Only logged; logging off leaves tracked calls and the device lock untouched.
        /// </summary>
        public void LoggedOff()
        {
            if (_log.IsVerboseEnabled)
                _log.Verbose("LoggedOff()");
        }

        /// <summary>
        /// Posts DoStartSoundPlayback with a limit of 5. A timeout only logs a warning, with no
        /// health error.
        /// </summary>
        public void StartSoundPlayback()
        {
            StartSoundPlaybackState state = new StartSoundPlaybackState();
            _syncContext.Post(DoStartSoundPlayback, state);

            if (state.WaitForResponse(5))
            {
                if (state.Success)
                {
                    _log.Info("Successfully signalled StartSoundPlayback");
                    return;
                }
                else
                    _log.Warn("Failed to signal StartSoundPlayback");
            }
            else
                _log.Warn("Timout while signalling StartSoundPlayback");
        }

        private void DoStartSoundPlayback(object state)
        {
            // Forces the audio link open when the active device supports it; SetAudioLinkState
            // repeats that support check. Success is reported even when there is no device.
            StartSoundPlaybackState localstate = (StartSoundPlaybackState)state;
            IHidTelephonyDevice localActiveDevice = _activeDevice;

            if (localActiveDevice != null)
            {
                if (localActiveDevice.IsAudioLinkSupported)
                {
                    if (_log.IsVerboseEnabled)
                        _log.Verbose("StartSoundPlayback()");

                    SetAudioLinkState(localActiveDevice, true, true);
                }
            }
            localstate.Success = true;
        }

        public void StopSoundPlayback()
        {
            StopSoundPlaybackState state = new StopSoundPlaybackState();
            _syncContext.Post(DoStopSoundPlayback, state);
            if (state.WaitForResponse(5))
            {
                if (state.Success)
                {
                    _log.Info("Successfully signalled StopSoundPlayback");
                    return;
                }
                else
                {
                    _log.Warn("Failed to signal StopSoundPlayback");
                    return;
                }
            }
            else
                _log.Warn("Timeout while signalling StopSoundPlayback");

            CommunicationWithHeadsetFailed(true);
        }

        /// <summary>
        /// The audio link is closed only when no calls are tracked. Example: with one active call,
        /// StopSoundPlayback leaves the link open; after TerminateCall removes the call, the next
        /// stop closes it.
        /// </summary>
        private void DoStopSoundPlayback(object state)
        {
            StopSoundPlaybackState localstate = (StopSoundPlaybackState)state;
            IHidTelephonyDevice localActiveDevice = _activeDevice;

            if (!_calls.Any())
            {
                if (_log.IsVerboseEnabled)
                    _log.Verbose("StopSoundPlayback()");

                SetAudioLinkState(localActiveDevice, false, true);
            }

            localstate.Success = true;
        }
        #endregion

        /// <summary>
        /// Refreshes the cached focus flag from the service. Once the service has been unloaded the
        /// field is null and the event is ignored.
        /// </summary>
        private void OnIntegrationService_FocusChanged(object sender, EventArgs e)
        {
            if (_integrationService != null)
            {
                _isInFocus = _integrationService.IsInFocus;
                if (_log.IsVerboseEnabled)
                    _log.Verbose($" --> OnIntegrationService_FocusChanged(IsInFocus:'{ _isInFocus }')");
            }
        }

        /// <summary>
        /// Handled directly in the callback rather than posted to _syncContext;
        /// AddDeviceToKnownDevices guards the list with _deviceListLock. Events without a device
        /// are ignored.
        /// </summary>
        private void OnDeviceAdded(object sender, DeviceAddedEventArgs deviceAddedEventArgs)
        {
            if (_log.IsVerboseEnabled)
                _log.Verbose($" --> OnDeviceAdded(deviceName: '{deviceAddedEventArgs?.Device?.AudioDeviceName}')");

            if (deviceAddedEventArgs?.Device != null)
            {
                AddDeviceToKnownDevices(deviceAddedEventArgs.Device);
            }
        }

        /// <summary>
        /// Also handled directly in the callback. Removing the active device unlocks it, releases
        /// it, and tries to select another device.
        /// </summary>
        private void OnDeviceRemoved(object sender, DeviceRemovedEventArgs deviceRemovedEventArgs)
        {
            if (_log.IsVerboseEnabled)
                _log.Verbose($" --> OnDeviceRemoved(deviceName: '{deviceRemovedEventArgs?.Device?.AudioDeviceName}')");

            if (deviceRemovedEventArgs?.Device != null)
            {
                RemoveDeviceToKnownDevices(deviceRemovedEventArgs.Device);
            }
        }

        /// <summary>
        /// Handled directly rather than posted. Audio link, communication link, line busy (mapped
        /// to hook state) and busylight are applied again with the reported value, and each path's
        /// no-change check skips the command when the device already matches. Out-of-range updates
        /// the health report; docked, jack and QD changes are only logged. States not listed are
        /// ignored.
        /// </summary>
        private void OnActiveDevice_StateChanged(object sender, StateChangeEventArgs e)
        {
            if (e == null)
                return;

            _log.Info($" --> OnActiveDevice_StateChanged(state: {e.State}, value: {e.Value})");

            switch (e.State)
            {
                case StateId.AudioLink:
                    SetAudioLinkState(_activeDevice, e.Value, shouldForceLock: false);
                    break;
                case StateId.CommunicationLink:
                    SetCommunicationLinkState(_activeDevice, e.Value);
                    break;
                case StateId.OutOfRange:
                    if (e.Value)
                        _log.Warn($"[{sender}] is Out of Range:{e.Value}");
                    else if (_log.IsVerboseEnabled)
                        _log.Verbose($"[{sender}] is Out of Range:{e.Value}");
                    NotifyOutOfRange(e.Value);
                    break;
                case StateId.HeadsetDocked:
                    if (_log.IsVerboseEnabled)
                        _log.Verbose($"[{sender}] is Headset Docked:{e.Value}");
                    break;
                case StateId.HeadsetJackConnected:
                    if (_log.IsVerboseEnabled)
                        _log.Verbose($"[{sender}] is Headset Jack Connected:{e.Value}");
                    break;
                case StateId.HeadsetQdConnected:
                    if (_log.IsVerboseEnabled)
                        _log.Verbose($"[{sender}] is Headset QD Connected:{e.Value}");
                    break;
                case StateId.LineBusy:
                    // LineBusy true maps to off hook and false to on hook. The cached IsOffHook
                    // field is not updated.
                    SetHookState(_activeDevice, e.Value, "OnActiveDevice_StateChanged('LineBusy')");
                    break;
                case StateId.BusyLight:
                    SetBusyLightOn(_activeDevice, e.Value);
                    break;
            }
        }

        /// <summary>
        /// Passes the event values on to health. A null event makes BatteryChangeEventArgsToHealth
        /// poll the device instead.
        /// </summary>
        private void OnActiveDevice_BatteryStatusChanged(object sender, BatteryChangeEventArgs e)
        {
            _log.Info($" --> OnActiveDevice_BatteryStatusChanged(level: '{e?.LevelInPercent}%', charging: '{e?.Charging}', batteryLow: '{e?.BatteryLow}')");

            BatteryChangeEventArgsToHealth(e); 
        }

        private void OnActiveDevice_ButtonInput(object sender, ButtonInputEventArgs e)
        {
            // Posted rather than handled inline, so button handling runs through _syncContext
            // along with the call workers. Nothing waits for it to finish.
            _syncContext.Post(DoOnActiveDevice_ButtonInput, new ButtonInputState() { sender = sender, eventArgs = e });
        }

        public void DoOnActiveDevice_ButtonInput(object state)
        {
            // Handles one button event. Confirmation toggles hold and emits ParkButton. OnOff
            // toggles the hook and emits AnswerButton when the pressed state differs from the
            // cached hook flag. MicMute sets the microphone and emits mute on or off. Keypad keys
            // emit DialPressed with their character, and Flash emits Flash. Buttons not listed are
            // ignored, as are events with a null sender or null arguments.
            ButtonInputState btnState = (ButtonInputState)state;
            object sender = btnState.sender;
            ButtonInputEventArgs e = btnState.eventArgs;

            if (e == null || sender == null)
                return;

            _log.Info($" --> OnActiveDevice_ButtonInput(sender: '{sender}', button: '{e.Button}' value:{e.Value?.ToString() ?? "null"})");

            if (_log.IsVerboseEnabled)
            {
                IHidTelephonyDevice device = sender as IHidTelephonyDevice;
                _log.Verbose($"  Device '{device?.AudioDeviceName}'.");
                _log.Verbose($"  ActiveDevice '{_activeDevice?.AudioDeviceName}'.");
            }

            IHidTelephonyDevice localActiveDevice = _activeDevice;
            switch (e.Button)
            {
                // Switch HookState:
                case ButtonId.Confirmation:
                    // ?? binds more loosely than ==, so this reads e.Value ?? (IsOnHold == true):
                    // the reported value when there is one, otherwise the device's current hold
                    // state. Example: a null Value while the device is on hold gives true.
                    bool confirmationIsPressed = e.Value ?? localActiveDevice?.IsOnHold == true;
                    SetHoldState(localActiveDevice, confirmationIsPressed, "Confirmation", shouldForceLock: true);
                    
                    // Set back hold state since the hangup button on headset resets to hold state, and we cant let go of hold state
                    if (confirmationIsPressed && !IsOffHook)
                    {
                        // With no call off hook, hold that was just set is undone at once, so hold
                        // stays only during an off-hook call.
                        SetHoldState(localActiveDevice, false, "Confirmation restore", shouldForceLock: true);
                    }

                    SendHeadsetActionEvent(new HeadsetActionEventArgs(HeadsetAction.ParkButton, string.Empty));

                    break;

                // Button press
                case ButtonId.OnOff:
                    // Same pattern: the reported value, or otherwise the device's current off-hook
                    // state. Example: Value true while the cached flag is false requests off hook,
                    // the mismatch below restores on hook and raises AnswerButton; a Value equal
                    // to the cached flag raises nothing.
                    bool hasPressedAfterTermination = e.Value ?? localActiveDevice?.IsOffHook == true;
                    SetHookState(localActiveDevice, hasPressedAfterTermination, "Confirmation", shouldForceLock: true);

                    // Restore hookstate when resetting button (will be located in SetHookState())
                    if (hasPressedAfterTermination != IsOffHook)
                    {
                        // Returns the device to the cached hook state before AnswerButton is
                        // raised, so the device's hook follows IsOffHook, which only the call
                        // operations change.
                        SetHookState(localActiveDevice, IsOffHook, "Confirmation restore", shouldForceLock: true);
                        SendHeadsetActionEvent(new HeadsetActionEventArgs(HeadsetAction.AnswerButton, string.Empty));
                    }
                    break;

                // Button press
                case ButtonId.MicMute:

                    if (_log.IsVerboseEnabled)
                        _log.Verbose("ActiveDevice isMuted? " + localActiveDevice?.IsMicrophoneMuted);

                    // The reported value, or otherwise the current mute state. The result is both
                    // applied and used to choose between MuteActivated and MuteDeactivated, even
                    // when SetMicrophoneMuted skipped the command.
                    bool muteChanged = e.Value ?? localActiveDevice?.IsMicrophoneMuted == true;
                    SetMicrophoneMuted(localActiveDevice, muteChanged, true);

                    SendHeadsetActionEvent(new HeadsetActionEventArgs(muteChanged ? HeadsetAction.MuteActivated : HeadsetAction.MuteDeactivated, string.Empty));
                    break;

                // Each keypad button maps to DialPressed with the key's character as the
                // parameter.
                case ButtonId.KeyPad0:
                    SendHeadsetActionEvent(new HeadsetActionEventArgs(HeadsetAction.DialPressed, "0"));
                    break;
                case ButtonId.KeyPad1:
                    SendHeadsetActionEvent(new HeadsetActionEventArgs(HeadsetAction.DialPressed, "1"));

                    break;
                case ButtonId.KeyPad2:
                    SendHeadsetActionEvent(new HeadsetActionEventArgs(HeadsetAction.DialPressed, "2"));

                    break;
                case ButtonId.KeyPad3:
                    SendHeadsetActionEvent(new HeadsetActionEventArgs(HeadsetAction.DialPressed, "3"));

                    break;
                case ButtonId.KeyPad4:
                    SendHeadsetActionEvent(new HeadsetActionEventArgs(HeadsetAction.DialPressed, "4"));

                    break;
                case ButtonId.KeyPad5:
                    SendHeadsetActionEvent(new HeadsetActionEventArgs(HeadsetAction.DialPressed, "5"));

                    break;
                case ButtonId.KeyPad6:
                    SendHeadsetActionEvent(new HeadsetActionEventArgs(HeadsetAction.DialPressed, "6"));

                    break;
                case ButtonId.KeyPad7:
                    SendHeadsetActionEvent(new HeadsetActionEventArgs(HeadsetAction.DialPressed, "7"));

                    break;
                case ButtonId.KeyPad8:
                    SendHeadsetActionEvent(new HeadsetActionEventArgs(HeadsetAction.DialPressed, "8"));

                    break;
                case ButtonId.KeyPad9:
                    SendHeadsetActionEvent(new HeadsetActionEventArgs(HeadsetAction.DialPressed, "9"));

                    break;
                case ButtonId.KeyPadSharp:
                    SendHeadsetActionEvent(new HeadsetActionEventArgs(HeadsetAction.DialPressed, "#"));

                    break;
                case ButtonId.KeyPadStar:
                    SendHeadsetActionEvent(new HeadsetActionEventArgs(HeadsetAction.DialPressed, "*"));

                    break;
                case ButtonId.Flash:
                    SendHeadsetActionEvent(new HeadsetActionEventArgs(HeadsetAction.Flash, string.Empty));
                    break;
            }
        }

        /// <summary>
        /// Teardown on _syncContext, in order: detach the device-service handlers; take the active
        /// device and detach its handlers; if it is still locked, return it to idle and unlock it;
        /// clear calls and the device list; dispose the device service; disconnect the integration
        /// service if it connected; drop HeadsetEvent subscribers. The health domain is cleared and
        /// success is reported even when a step throws.
        /// </summary>
        private void DoDispose(object state)
        {
            UninitializeState localState = (UninitializeState)state;

            try
            {
                IDeviceService localDeviceService = Interlocked.Exchange(ref _deviceService, null);
                if (localDeviceService != null)
                {
                    localDeviceService.DeviceAdded -= OnDeviceAdded;
                    localDeviceService.DeviceRemoved -= OnDeviceRemoved;
                }

                IHidTelephonyDevice localActiveDevice = Interlocked.Exchange(ref _activeDevice, null);
                // Detach device event handlers:
                if (localActiveDevice != null)
                {
                    localActiveDevice.ButtonInput -= OnActiveDevice_ButtonInput;
                    localActiveDevice.BatteryStatusChanged -= OnActiveDevice_BatteryStatusChanged;
                    localActiveDevice.StateChanged -= OnActiveDevice_StateChanged;
                    if (localActiveDevice.IsLocked)
                    {
                        // Called on the device directly, without the helpers' support and
                        // no-change checks.
                        localActiveDevice.SetCommunicationLinkState(false);
                        localActiveDevice.SetAudioLinkState(false);
                        // These helpers check IsLocked, so they must run before the Unlock below.
                        SetHookState(localActiveDevice, false, "Dispose()");
                        SetRinging(localActiveDevice, false);
                        SetBusyLightOn(localActiveDevice, false);
                        localActiveDevice.Unlock();
                    }
                }

                _calls.Clear();

                // Release device service and dispose it:
                Interlocked.Exchange(ref _devices, null)?.Clear();
                // Disposed in its own try, so a failure here does not skip disconnecting the
                // integration service.
                try
                {
                    localDeviceService?.Dispose();
                }
                catch (Exception ex)
                {
                    _log.Error("Exception while disposing deviceService", ex);
                }

                // Release integration service:

                IIntegrationService localIntegrationService = Interlocked.Exchange(ref _integrationService, null);
                if (localIntegrationService != null)
                {
                    localIntegrationService.FocusChanged -= OnIntegrationService_FocusChanged;
                    if (_connectedToIntegrationService)
                    {
                        if (_log.IsVerboseEnabled)
                            _log.Verbose("Disconnecting from integrationservice");

                        localIntegrationService.ClientState = ClientStateId.Invalid;
                        localIntegrationService.DisconnectClient(_integrationServiceGuid);
                        _connectedToIntegrationService = false;
                        if (_log.IsVerboseEnabled)
                            _log.Verbose("Disconnected from integrationservice");
                    }
                }

                // Don't deliver events that arrive after we've been disposed/unloaded:
                HeadsetEvent = null;
            }
            catch (Exception ex)
            {
                _log.Error("Error when executing DoDispose", ex);
            }

            // Runs outside the try, so health reports are cleared even when teardown threw.
            _integrationContext?.HealthService.ClearDomain(JabraHealthDomainId);
            localState.Success = true;
        }


        #region IDispose implemenation
        /// <summary>
        /// Finalization is suppressed after the managed teardown; this class declares no finalizer.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path does work: dispose the instance mutex, post DoDispose and wait
        /// with a limit of 3, then clear the initialized flags. A timeout is neither logged nor
        /// reported. _disposed takes the disposing value, so a call with false leaves the object
        /// open to a later Dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (_log.IsVerboseEnabled)
                _log.Verbose("Disposing Jabra integration");

            if (disposing)
            {
                _globalUniqueInstanceLock?.Dispose();

                UninitializeState state = new UninitializeState();
                _log.Info("Uninitializing jabra headset");
                _syncContext.Post(DoDispose, state);

                if (state.WaitForResponse(3))
                {
                    if (state.Success)
                    {
                        _log.Info("Successfully uninitialize Jabra headset");
                    }
                    else
                    {
                        _log.Warn("Failed to uninitialize jabra headset");
                    }
                }

                // Cleared after the wait whatever its outcome, so IsFunctional reads false even
                // while DoDispose may still be running.
                HasInitialized = false;
                IsFunctional = false;
            }

            _disposed = disposing;
            if (_log.IsVerboseEnabled)
                _log.Verbose("Jabra integration disposed");
        }
        #endregion
    }
}
