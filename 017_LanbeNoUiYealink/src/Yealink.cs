/*
 * Connects a softphone to a USB headset through the YealinkUsbSDK device and integration services,
 * in both directions. Initialize creates the services, subscribes to device events and connects to
 * the connector. Every public call command, such as OutgoingCall or HoldCall, posts its work to a
 * private SynchronizationContext and makes the caller wait on an AsyncState for the outcome.
 * Device events update the single tracked active device, and button and call-action events are
 * turned into HeadsetAction values raised through HeadsetEvent. The shared call map ties each
 * softphone call id to a Call that carries an integer device call id generated here.
 */
namespace LanbeNo.Ui.Yealink
{
    using Welnolin;
    using Welnolin.Log;
    using Welnolin.Threading;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using LanbeNo.Ui.Infrastructure;
    using LanbeNo.Ui.Infrastructure.Events;
    using YealinkUsbSDK;

    public sealed class Yealink : IHeadsetController, IDisposable
    {
        /// <summary>
        /// Initialize parses this as a Guid and passes its string form to
        /// ConnectToYealinkConnecter. If it does not parse, initialization fails and is torn down.
        /// </summary>
        private const string OfficiallyRegisteredYealinkAppID = "00000000000000000000000000000000";
        
        /// <summary>
        /// Given to ServiceFactory.SetAppId before either service is created.
        /// </summary>
        private const string UnofficialWpApplicationIntegrationID =
            "00000000-0000-0000-0000-000000000000";

        /// <summary>
        /// Display name sent to the connector together with the parsed app id.
        /// </summary>
        private const string IntegrationDisplayName = "LanbeNo";

        /// <summary>
        /// Written only by Dispose(bool), which returns early while it is true.
        /// </summary>
        private bool _isDisposed = false;

        private readonly LogWriter _log;
        /// <summary>
        /// Initialize and every call command post their bodies here, so SDK calls for commands run
        /// on this context rather than on the caller's thread.
        /// </summary>
        private readonly SynchronizationContext _syncContext;

        /// <summary>
        /// Maps softphone call ids to Call objects. Every access locks this dictionary, and the
        /// same lock guards _highestUsedYealinkCallId.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string /* wp-callId */, Call> _callMapping =
            new Dictionary<string, Call>();

        /// <summary>
        /// Assigned on every Initialize call, even when already initialized. The mute and ringer
        /// button handling uses it to query call state.
        /// </summary>
        private IHeadsetIntegrationContext _integrationContext;
        /// <summary>
        /// The following service fields are set inside Initialize's posted work and cleared by
        /// Uninitialize. A null service field means there is no live connection.
        /// </summary>
        private ServiceFactory _serviceFactory;
        private IIntegrationService _integrationService;
        private IDeviceService _deviceService;
        
        private bool _isConnected;
        private bool _isInitialized;
        private bool _isLoggedOn;

        /// <summary>
        /// Holds one device at a time. Each attach event replaces it, and a detach clears it only
        /// in the case described in DeviceService_DeviceDetached. Command bodies read it through
        /// TryGetActiveDevice.
        /// </summary>
        private DeviceInfo _activeDevice;
        /// <summary>
        /// Counter behind CreateYealinkCallId. It starts at 0, so the first generated device call
        /// id is 1.
        /// </summary>
        private int _highestUsedYealinkCallId;
        /// <summary>
        /// Updated whenever TryGetCallSafe finds a call. The mute and ringer buttons act on this
        /// call because button events carry no call id.
        /// </summary>
        private Call _lastActiveCall;

        /// <summary>
        /// Raised only through RaiseHeadsetEvent, which never passes HeadsetAction.Unsupported.
        /// </summary>
        public event EventHandler<HeadsetActionEventArgs> HeadsetEvent;

        /// <summary>
        /// Forces the log to Debug level whatever it was configured to, so the debug-guarded blocks
        /// below are normally active.
        /// </summary>
        public Yealink()
        {
            _log = Platform.Current.GetLogWriter(nameof(Yealink));
            _log.Level = LogLevel.Debug;

            if (_log.IsDebugEnabled)
            {
                _log.Debug("Yealink HID integration setup.");
            }

            _syncContext = Platform.Current.CreateSynchronizationContext(SynchronizationContextKind.Custom, nameof(Yealink));
        }
        
        /// <summary>
        /// Stores the integration context first, so a repeated call still refreshes it before the
        /// already-initialized early return. Setup runs inside the posted lambda, and its finally
        /// block sets both _isInitialized and state.Result. The method returns whatever result the
        /// posted work has recorded once WaitForAndLogResult stops waiting. On any failure path
        /// Uninitialize releases the partial setup.
        /// </summary>
        public bool Initialize(IHeadsetIntegrationContext integrationContext)
        {
            _integrationContext = integrationContext;
            if (_isInitialized) return true;

            var state = new AsyncState();

            _log.Info("Initialize()");

            _syncContext.Post(_ =>
            {
                var hasErrors = false;
                try
                {
                    var serviceFactory = new ServiceFactory();
                    // Kept in a field only so that Uninitialize can drop it.
                    _serviceFactory = serviceFactory;

                    // The app id is set before the device and integration services are created
                    // from this factory.
                    serviceFactory.SetAppId(UnofficialWpApplicationIntegrationID);

                    if (_log.IsDebugEnabled)
                    {
                        _log.Debug("Creating device service..");
                    }

                    var deviceService = serviceFactory.CreateDeviceService();
                    // Stored before the handlers are attached, so Uninitialize can find it and
                    // detach them if a later step fails.
                    _deviceService = deviceService;

                    if (_log.IsDebugEnabled)
                    {
                        _log.Debug("Using deviceService with SdkVersion: " + deviceService.SdkVersion);

                        _log.Debug($"IsStdHIDEventsFromYealinkDevicesEnabled: {deviceService.IsStdHIDEventsFromYealinkDevicesEnabled}");
                    }

                    _log.Debug("Creating integration service..");

                    var integrationService = serviceFactory.CreateIntegrationService();
                    _integrationService = integrationService;

                    // Handlers are attached before the connection attempt. Uninitialize detaches
                    // them from the same service instance.
                    deviceService.FirstScanDone += DeviceService_FirstScanDone;

                    deviceService.DeviceAdded += DeviceService_DeviceAttached;
                    deviceService.DeviceRemoved += DeviceService_DeviceDetached;
                    deviceService.RawButtonInput += OnDeviceService_RawButtonInput;
                    deviceService.TranslatedButtonInput += OnDeviceService_TranslatedButtonInput;
                    deviceService.SoftPhoneFocusChangeInput += DeviceService_SoftPhoneFocusChangeInput;
                    deviceService.BatteryStatusUpdateInput += OnDeviceService_BatteryStatusUpdate;
                    deviceService.FirmwareUpdateProgressInput += OnDeviceService_FirmwareUpdateProgress;
                    deviceService.BusylightUpdateInput += OnDeviceService_BusylightUpdate;
                    deviceService.LoggingInput += OnDeviceService_LoggingInput;
                    deviceService.BluetoothPairingList += PairingListEvent;
                    deviceService.RemoteMmiInput += RemoteMmiEvent;
                    deviceService.CallActionEventInput += OnCallActionEventInputEvent;
                    deviceService.DialNumChangedEventInput += OnDialNumChangedEvent;
                    deviceService.TranslatedButtonInputWithCidEventInput += OnTranslatedButtonInputWithCidEvent;
                    deviceService.CameraReadyInput += OnCameraReadyEvent;


                    // A return inside the try still runs the finally, where hasErrors causes
                    // Uninitialize and leaves _isInitialized false.
                    if (!Guid.TryParse(OfficiallyRegisteredYealinkAppID, out Guid appId))
                    {
                        hasErrors = true;
                        return;
                    }

                    _log.Debug("Connecting to Yealink connector");
                    var connectionSuccess = integrationService.ConnectToYealinkConnecter(appId.ToString(), IntegrationDisplayName);
                    // The property setter logs only when the value actually changes.
                    this.IsConnected = connectionSuccess;
                    if (!connectionSuccess)
                    {
                        _log.Error("Failed to connect to Yealink Connector..");
                        hasErrors = true;
                        return;
                    }

                    if (_log.IsDebugEnabled)
                    {
                        _log.Debug("Connected to Yealink Connector");
                    }

                    // Turned on only after a successful connection. On every failure path above,
                    // execution has already returned.
                    deviceService.SetStdHIDEventsFromYealinkDevices(true);

                    _log.Info($"IsSoftPhoneInFocus: {integrationService.IsSoftphoneInFocus()}");
                }
                catch (Exception ex)
                {
                    _log.Error("Error when initializing yealink integration", ex);
                    hasErrors = true;
                }
                finally
                {
                    // Runs on every exit: normal completion, the early returns above, and the
                    // catch. Partial setup is therefore always undone before the result is
                    // published.
                    if (hasErrors)
                    {
                        Uninitialize();
                    }
                    _isInitialized = !hasErrors;
                    state.Result = _isInitialized;
                }
            }, state);

            WaitForAndLogResult(state);

            return state.Result;
        }

        /// <summary>
        /// Only logs. No device or call state changes here.
        /// </summary>
        private void OnCameraReadyEvent(object sender, CameraReadyEventArgs e)
        {
            if (_log.IsVerboseEnabled)
            {
                _log.Verbose($"OnCameraReadyEvent: deviceId: {e.DeviceId}");
            }
        }

        /// <summary>
        /// Only Initialize assigns it. The getter logs every read at verbose level.
        /// </summary>
        private bool IsConnected
        {
            get
            {
                if (_log.IsVerboseEnabled)
                {
                    _log.Verbose($"IsConnected->Get={_isConnected}");
                }

                return _isConnected;
            }
            set
            {
                if (_isConnected != value)
                {
                    _isConnected = value;
                    if (_log.IsVerboseEnabled)
                    {
                        _log.Verbose($"IsConnected->Set={value}");
                    }
                }
            }
        }

        /// <summary>
        /// The setter assigns only when the reference differs, so repeated lookups of the same call
        /// leave the field untouched.
        /// </summary>
        private Call LastActiveCall
        {
            get
            {
                return _lastActiveCall;
            }
            set
            {
                if (!ReferenceEquals(_lastActiveCall, value))
                {
                    _lastActiveCall = value;
                }
            }
        }

        /// <summary>
        /// Each service field is read into a local and nulled before the service is shut down. Code
        /// that reads the fields afterwards sees null instead of a half-closed service. Only the
        /// disconnect call is wrapped in try/catch. Dispose and Initialize's failure path both call
        /// this, and it can run when nothing was created.
        /// </summary>
        private void Uninitialize()
        {
            if (_log.IsVerboseEnabled)
            {
                _log.Verbose("Uninitializing..");
            }

            var deviceService = _deviceService;
            _deviceService = null;
            if (deviceService != null)
            {
                deviceService.FirstScanDone -= DeviceService_FirstScanDone;

                deviceService.DeviceAdded -= DeviceService_DeviceAttached;
                deviceService.DeviceRemoved -= DeviceService_DeviceDetached;
                deviceService.RawButtonInput -= OnDeviceService_RawButtonInput;
                deviceService.TranslatedButtonInput -= OnDeviceService_TranslatedButtonInput;
                deviceService.SoftPhoneFocusChangeInput -= DeviceService_SoftPhoneFocusChangeInput;
                deviceService.BatteryStatusUpdateInput -= OnDeviceService_BatteryStatusUpdate;
                deviceService.FirmwareUpdateProgressInput -= OnDeviceService_FirmwareUpdateProgress;
                deviceService.BusylightUpdateInput -= OnDeviceService_BusylightUpdate;
                deviceService.LoggingInput -= OnDeviceService_LoggingInput;
                deviceService.BluetoothPairingList -= PairingListEvent;
                deviceService.RemoteMmiInput -= RemoteMmiEvent;
                deviceService.CallActionEventInput -= OnCallActionEventInputEvent;
                deviceService.DialNumChangedEventInput -= OnDialNumChangedEvent;
                deviceService.TranslatedButtonInputWithCidEventInput -= OnTranslatedButtonInputWithCidEvent;

                // Called after the handlers are detached.
                deviceService.Uninitialize();
            }

            var integrationService = _integrationService;
            _integrationService = null;
            if (integrationService != null)
            {
                try
                {
                    integrationService.DisconnectFromYealinkConnecter();
                }
                catch (Exception ex)
                {
                    _log.Error("Error when disconnecting from yealink connector", ex);
                }
            }

            _serviceFactory = null;

            if (_log.IsVerboseEnabled)
            {
                _log.Verbose("Uninitialized..");
            }

            // Cleared here as well, so HasInitialized and IsFunctional report false after teardown
            // from either caller.
            _isInitialized = false;
        }

        /// <summary>
        /// Only logs. Readiness of a device is decided in DeviceService_DeviceAttached.
        /// </summary>
        void DeviceService_FirstScanDone(object sender, EventArgs e)
        {
            _log.Info("-- FirstScanDone --");
        }

        void DeviceService_SoftPhoneFocusChangeInput(object sender, YealinkUsbSDK.SoftPhoneFocusChangeEventArgs e)
        {
            _log.Info($"SoftPhoneFocusChangeInput => focusReceived: {e.FocusChange}");
        }

        /// <summary>
        /// Makes the attached device the active device before checking whether it can be used. The
        /// finally then marks it Active or Unsupported from isAcceptedDevice. Example: a device in
        /// HID_KB_PHONE_STATE is stored but returns before acceptance, so it ends up Unsupported. A
        /// device in HID_CC_STATE asks for HID_PRP_STATE and is accepted whether or not that switch
        /// succeeds. An exception raised after isAcceptedDevice is set, such as while listing
        /// features, still leaves the device Active.
        /// </summary>
        void DeviceService_DeviceAttached(object sender, YealinkUsbSDK.DeviceAddedEventArgs e)
        {
            var device = e.Device;
            if (device == null)
            {
                _log.Warn("DeviceAttached event was signalled for null device.");
                return;
            }

            bool isAcceptedDevice = false;
            try
            {
                _log.Info("New Device added");

                _log.Info($"  VendorId           : {device.VendorId}");
                _log.Info($"  Device-name        : {device.Name}");
                _log.Info($"  Device-id          : {device.DeviceId}");
                _log.Info($"  Device-product-id  : {device.ProductId}");
                _log.Info($"  Serialnumber       : {device.SerialNumber}");
                _log.Info($"  Firmware-version   : {device.FirmwareVersion}");
                _log.Info($"  Connection-type    : {device.DeviceConnectionType}");

                _log.Info($"HasDectInDocked: {device.HasDectInDocked()}");

                // Replaces any previously active device, whatever state that device was in.
                _activeDevice = new DeviceInfo(device);

                var currentState = device.GetHidWorkingState();
                _log.Info($"Currently connected using interface: {currentState}");
                if (currentState == HidStateDef.HID_KB_PHONE_STATE)
                {
                    _log.Info("This device does not support hid working state, will ignore this device..");
                    
                    return;
                }

                if (currentState == HidStateDef.HID_CC_STATE)
                {
                    _log.Info($"Requesting use of proprietary interface {HidStateDef.HID_PRP_STATE}");
                    var result = device.SetHidWorkingState(HidStateDef.HID_PRP_STATE);
                    if (result != ReturnCodeDef.SUCCESS)
                    {
                        _log.Info($"Upgrading connection to {HidStateDef.HID_PRP_STATE} failed with status code: ({result})");
                    }
                    else
                    {
                        _log.Info($"Connection upgraded to {HidStateDef.HID_PRP_STATE} proprietary interface");
                    }
                    _log.Info($"IsStdHIDEventsFromYealinkDevicesEnabled: {_deviceService.IsStdHIDEventsFromYealinkDevicesEnabled}");
                }

                // Set before the feature logging, so failures while listing features do not change
                // the accepted state.
                isAcceptedDevice = true;

                var features = device.GetSupportedFeatures();
                if (features.Any())
                {
                    _log.Debug("This device supports =>");
                    foreach (var feature in features)
                    {
                        _log.Debug($"  {feature}");
                    }
                }
                else
                {
                    _log.Warn("This device does not signal support for any features.");
                }

                if (_log.IsDebugEnabled)
                {
                    _log.Debug($"Manually checking feature support =>");
                    _log.Debug($"  IsSetDateTimeSupported    : {device.IsSetDateTimeSupported()}");
                    _log.Debug($"  IsUploadRingtoneSupported : {device.IsUploadRingtoneSupported()}");
                    _log.Debug($"  IsEqualizerSupported      : {device.IsEqualizerSupported()}");
                    _log.Debug($"  IsWizardModeSupported     : {device.IsWizardModeSupported()}");
                    _log.Debug($"  IsBusylightSupported      : {device.IsBusylightSupported()}");
                    _log.Debug($"  IsPairedListSupported     : {device.IsPairedListSupported()}");
                    _log.Debug($"  IsOffHookSupported        : {device.IsOffHookSupported()}");
                    _log.Debug($"  IsHoldSupport             : {device.IsHoldSupport()}");
                    _log.Debug($"  IsMuteSupported           : {device.IsMuteSupported()}");
                    _log.Debug($"  IsRingSupported           : {device.IsRingSupported()}");
                    _log.Debug($"  IsOnlineSupported         : {device.IsOnlineSupported()}");
                    _log.Debug($"  IsYlHidStdHidSupported    : {device.IsYlHidStdHidSupported()}");
                    _log.Debug($"  IsAudioModeSupported      : {device.IsAudioModeSupported()}");
                }
            }
            catch (Exception ex)
            {
                _log.Error("Error processing DeviceAttached event", ex);
            }
            finally
            {
                // Runs even after the early return for the unsupported HID state. That is how a
                // rejected device gets the Unsupported state rather than keeping its initial one.
                var activeDevice = _activeDevice;
                if (activeDevice != null)
                {
                    activeDevice.State = isAcceptedDevice ? DeviceState.Active : DeviceState.Unsupported;
                }
            }
        }

        /// <summary>
        /// Clears the active device only when it is not Active and its id matches the detached id.
        /// An Active device is kept even when its own id is reported as removed. After a removal,
        /// the softphone is reported as not ready through the integration service.
        /// </summary>
        void DeviceService_DeviceDetached(object sender, YealinkUsbSDK.DeviceRemovedEventArgs e)
        {
            _log.Info("-- Device Detached --");

            _log.Info($"Device detached >> device-id: '{e.DeviceId}'");
            
            try
            {
                if (!TryGetActiveDevice(out var activeDevice))
                {
                    return;
                }

                if (activeDevice.State == DeviceState.Active)
                {
                    // This is an active device and we will NOT remove it.
                    return;
                }

                // Uses static object.Equals, which compares the two ids by value and accepts nulls
                // without throwing.
                if (!Equals(e.DeviceId, activeDevice.Device.DeviceId))
                {
                    _log.Info($"Ignoring request to remove device {e.DeviceId} since its id does not match that of the currently active device {activeDevice.Device.DeviceId}.");
                    return;
                }

                _log.Info($"Removing inactive device");
                _activeDevice.State = DeviceState.Inactive;
                _activeDevice = null;

                // I don't trust the state where we have a device but can't possibly handle events.
                _log.Info("Signalling softphone not ready to process events");
                _integrationService.SetSoftphoneReady(false);
            }
            catch (Exception ex)
            {
                _log.Error("Error processing DeviceDetach event", ex);
            }
        }

        void OnDeviceService_RawButtonInput(object sender, YealinkUsbSDK.RawButtonInputEventArgs e)
        {
            _log.Info($"RawButtonInput >> deviceId: {e.DeviceId}, usage-page: {e.UsagePage}, usage: {e.Usage}, {(e.Value ? "pressed" : "released")}");
        }

        /// <summary>
        /// Turns a translated button id into a HeadsetAction and raises it. The pressed/released
        /// flag is only logged; the mapping uses the button id alone. Mute and ringer buttons
        /// depend on LastActiveCall: with no such call, the action stays Unsupported and nothing is
        /// raised.
        /// </summary>
        void OnDeviceService_TranslatedButtonInput(object sender, YealinkUsbSDK.TranslatedButtonInputEventArgs e)
        {
            _log.Info($"TranslatedButtonInput >> deviceId: {e.DeviceId}, button:[{e.ButtonId}] {(e.Value ? "pressed" : "released")}");

            HeadsetAction action = HeadsetAction.Unsupported;
            switch (e.ButtonId)
            {
                case HidInputDef.HID_IN_ONHOOK:
                    action = HeadsetAction.HangupButton;
                    break;
                case HidInputDef.HID_IN_OFFHOOK:
                    action = HeadsetAction.AnswerButton;
                    break;
                case HidInputDef.HID_IN_MUTE:
                    {
                        var call = _lastActiveCall;
                        if (call != null)
                        {
                            // Mute is toggled only on the local Call object, and the new value
                            // picks the action. Example: IsMuted false becomes true, giving
                            // MuteActivated. No mute command is sent to the device here.
                            call.IsMuted = !call.IsMuted;
                            action = call.IsMuted ? HeadsetAction.MuteActivated : HeadsetAction.MuteDeactivated;
                        }
                    }
                    break;
                case HidInputDef.HID_IN_RINGER_TOGGLE:
                case HidInputDef.HID_IN_RINGER_TOGGLE_ON_OFF:
                    {
                        var call = _lastActiveCall;
                        if (call != null)
                        {
                            // Asks the softphone, through the integration context, for the current
                            // state of the call. A ringing call maps to ChannelAudioToHp and any
                            // other state to ChannelAudioToHs.
                            var callState = _integrationContext.GetCallState(call.WPCallId);
                            if (callState == WPSPCallState.Ringing)
                            {
                                action = HeadsetAction.ChannelAudioToHp;
                            }
                            else
                            {
                                action = HeadsetAction.ChannelAudioToHs;
                            }
                        }
                    }
                    break;
                case HidInputDef.HID_IN_FLASH:
                    {
                        action = HeadsetAction.Flash;
                    }
                    break;
                // These button ids are listed explicitly but handled like the default case.
                case HidInputDef.HID_IN_HOLD:
                case HidInputDef.HID_IN_HANDSFREE:
                case HidInputDef.HID_IN_DIGITIZER_PHONE_FUNC:
                case HidInputDef.HID_IN_REDIAL:
                case HidInputDef.HID_IN_NUMBER0:
                case HidInputDef.HID_IN_NUMBER1:
                case HidInputDef.HID_IN_NUMBER2:
                case HidInputDef.HID_IN_NUMBER3:
                case HidInputDef.HID_IN_NUMBER4:
                case HidInputDef.HID_IN_NUMBER5:
                case HidInputDef.HID_IN_NUMBER6:
                case HidInputDef.HID_IN_NUMBER7:
                case HidInputDef.HID_IN_NUMBER8:
                case HidInputDef.HID_IN_NUMBER9:
                case HidInputDef.HID_IN_NUMBERSTAR:
                case HidInputDef.HID_IN_NUMBERPOUND:
                case HidInputDef.HID_IN_DIGITIZER_RELEASED:
                case HidInputDef.HID_INPUT_UNKNOWN:
                    action = HeadsetAction.Unsupported;
                    break;
                default:
                    action = HeadsetAction.Unsupported;
                    break;
            }
            RaiseHeadsetEvent(action);
        }

        /// <summary>
        /// Copies the delegate to a local before the null check, so a handler removed on another
        /// thread between the check and the call cannot cause a null invocation. Unsupported
        /// actions are dropped here, which lets both switch statements default to Unsupported.
        /// </summary>
        private void RaiseHeadsetEvent(HeadsetAction action)
        {
            var headsetEventHandler = HeadsetEvent;
            if (headsetEventHandler != null && action != HeadsetAction.Unsupported)
            {
                headsetEventHandler(this, new HeadsetActionEventArgs(action, ""));
            }
        }

        /// <summary>
        /// The following handlers only log their event arguments. Nothing is raised to HeadsetEvent
        /// from them.
        /// </summary>
        void OnDeviceService_BatteryStatusUpdate(object sender, YealinkUsbSDK.BatteryStatusUpdateEventArgs e)
        {
            _log.Info($"BatteryStatusUpdateInput >> deviceId: {e.DeviceId}, level:{e.LevelInPercent}% is-low: {e.BatteryLow}");
        }

        void OnDeviceService_FirmwareUpdateProgress(object sender, YealinkUsbSDK.FirmwareUpdateProgressEventArgs e)
        {
            _log.Info($"Firmware update progress: deviceId: {e.DeviceId}, type: {e.Type}, progress: {e.Percentage}, status: {e.Status}");
        }

        void OnDeviceService_BusylightUpdate(object sender, YealinkUsbSDK.BusylightEventArgs e)
        {
            _log.Info($"BusyLightStatus Changed >> deviceId: {e.DeviceId} status: {e.Status}");
        }

        void OnDeviceService_LoggingInput(object sender, YealinkUsbSDK.LoggingEventArgs e)
        {
            _log.Info($"LoggingInput event >> deviceId: {e.DeviceId}, log-type: {e.LogType}, success: {e.Success}");
        }

        void OnTranslatedButtonInputWithCidEvent(object sender, YealinkUsbSDK.TranslatedButtonInputWithCidEventArgs e)
        {
            _log.Info($"TranslatedButtonInputWithCidEvent() deviceId: {e.DeviceId}, callId: {e.CallId}, buttonId: {e.ButtonId}, value: {e.Value}");
        }

        void OnDialNumChangedEvent(object sender, YealinkUsbSDK.DialNumChangedEventArgs e)
        {
            _log.Info($"DialNumChangedEvent() deviceId: {e.DeviceId}, callId: {e.CallId}, dialedNumber: {e.DialNum}");
        }

        /// <summary>
        /// Turns a call action reported by the device into a HeadsetAction. Hangup and drop both
        /// map to HangupButton. Off-hook maps to ChannelAudioToHs and on-hook to ChannelAudioToHp.
        /// None, unknown and any other value map to Unsupported, which RaiseHeadsetEvent drops.
        /// </summary>
        void OnCallActionEventInputEvent(object sender, YealinkUsbSDK.CallActionEventArgs e)
        {
            _log.Info($"OnCallActionEventInputEvent() deviceId: {e.DeviceId}, callId: {e.CallId}, type: {e.Type}");

            HeadsetAction action = HeadsetAction.Unsupported;

            switch (e.Type)
            {
                case CallAction.CLA_RINGING:
                    action = HeadsetAction.DetectCall;
                    break;
                case CallAction.CLA_HANGUP:
                case CallAction.CLA_DROP:
                    action = HeadsetAction.HangupButton;
                    break;
                case CallAction.CLA_OFFHOOK:
                    action = HeadsetAction.ChannelAudioToHs;
                    break;
                case CallAction.CLA_ONHOOK:
                    action = HeadsetAction.ChannelAudioToHp;
                    break;
                case CallAction.CLA_MUTE:
                    action = HeadsetAction.MuteActivated;
                    break;
                case CallAction.CLA_UNMUTE:
                    action = HeadsetAction.MuteDeactivated;
                    break;
                case CallAction.CLA_NONE:
                    action = HeadsetAction.Unsupported;
                    break;
                case CallAction.CLA_FLASH:
                    action = HeadsetAction.Flash;
                    break;
                case CallAction.CLA_UNKNOWN:
                default:
                    action = HeadsetAction.Unsupported;
                    break;
            }
            RaiseHeadsetEvent(action);
        }

        void RemoteMmiEvent(object sender, YealinkUsbSDK.RemoteMmiEventArgs e)
        {
            _log.Info($"RemoteMmiEvent() deviceId: {e.DeviceId} type: {e.Type}, action: {e.Action}");
        }

        void PairingListEvent(object sender, YealinkUsbSDK.BluetoothPairingListEventArgs e)
        {
            _log.Info($"PairingListEvent() .. ");
        }

        /// <summary>
        /// Reports _isInitialized, which only the finally block of Initialize's posted work and
        /// Uninitialize assign.
        /// </summary>
        public bool HasInitialized
        {
            get
            {
                if (_log.IsVerboseEnabled)
                {
                    _log.Verbose($"  HasInitialized: {_isInitialized}");
                }
                return _isInitialized;
            }
        }

        /// <summary>
        /// Every public command checks this before posting its work. A command therefore does
        /// nothing unless initialization succeeded and the softphone currently has focus. Focus is
        /// queried from the integration service on every read, never cached.
        /// </summary>
        public bool IsFunctional
        {
            get
            {
                if (!this.HasInitialized)
                {
                    if (_log.IsVerboseEnabled)
                    {
                        _log.Verbose("Client has not initialized correctly");
                    }
                    return false;
                }

                if (!IsInFocus)
                {
                    return false;
                }

                if (_log.IsVerboseEnabled)
                {
                    _log.Verbose(" IsFunctional = true");
                }
                
                return true;
            }
        }

        private bool IsInFocus
        {
            get
            {
                // With no integration service, such as after Uninitialize, focus counts as absent.
                var bln = _integrationService?.IsSoftphoneInFocus() ?? false;
                if (!bln && _log.IsVerboseEnabled)
                {
                    _log.Verbose("We are not the integration in focus");
                }

                return bln;
            }
        }

        /// <summary>
        /// Logs at info level on every read, not only at verbose level.
        /// </summary>
        public bool HasActiveDevice
        {
            get
            {
                var hasActiveDevice = this._activeDevice != null;
                _log.Info($"HasActiveDevice: {hasActiveDevice}");
                return hasActiveDevice;
            }
        }

        /// <summary>
        /// Creates the device-side call and records the mapping only when the device reports
        /// SUCCESS. IsFunctional is checked again inside the posted work because initialization or
        /// focus can change before the work runs. If the call id is already mapped, the work
        /// returns with result false and does not create a second device call.
        /// </summary>
        public void OutgoingCall(string callId, string remoteAddress, string remoteName)
        {
            if (!IsFunctional) return;

            _log.Info($"OutgoingCall(callId: {callId}, address: {remoteAddress}, name: {remoteName})");

            var state = new AsyncState();

            _syncContext.Post(_ =>
            {
                var result = false;
                try
                {
                    if (!IsFunctional) return;

                    if (!TryGetActiveDevice(out var activeDevice)) return;

                    if (activeDevice.State != DeviceState.Active) return;

                    if (TryGetCallSafe(callId, out var call, false)) return;

                    var remoteAddressInfo = new ContactInfo();
                    if (!string.IsNullOrWhiteSpace(remoteAddress))
                    {
                        remoteAddressInfo.Number = remoteAddress;
                    }
                    if (!string.IsNullOrWhiteSpace(remoteName))
                    {
                        remoteAddressInfo.Name = remoteName;
                    }
                    // The id is taken before the device call, so a failed attempt consumes it.
                    // Example: the first attempt fails with id 1, and the next attempt uses id 2.
                    var yealinkCallId = CreateYealinkCallId();
                    var returnCode = activeDevice.Device.OutgoingCall(yealinkCallId, remoteAddressInfo);
                    LogResult("OutgoingCall()", returnCode);

                    result = returnCode == CallReturn.SUCCESS;
                    if (result)
                    {
                        call = new Call(callId, yealinkCallId);
                        call.InitialDirection = CallDirection.Outgoing;
                        if (!string.IsNullOrWhiteSpace(remoteAddress))
                        {
                            call.RemoteAddress = remoteAddress;
                        }
                        if (!string.IsNullOrWhiteSpace(remoteName))
                        {
                            call.RemoteName = remoteName;
                        }
                        // Only a successful device call is registered. A failed outgoing call
                        // leaves no mapping, so later commands for that id find nothing.
                        RegisterCall(call);
                    }
                    
                }
                catch (Exception ex)
                {
                    _log.Error("Error when processing outgoing call", ex);
                }
                finally
                {
                    state.Result = result;
                }
            }, state);

            WaitForAndLogResult(state);
        }

        /// <summary>
        /// CallerMemberName fills verb with the calling method's name unless one is passed in.
        /// There are three outcomes: completed with success, completed with failure, or no
        /// completion within WaitForResult(10), which is logged as a timeout. The posted work may
        /// still run after a timeout has been logged.
        /// </summary>
        private void WaitForAndLogResult(AsyncState state, [System.Runtime.CompilerServices.CallerMemberName] string verb = null)
        {
            if (state.WaitForResult(10))
            {
                if (state.Result)
                {
                    _log.Info($"{verb} command was successfully completed");
                }
                else
                {
                    _log.Warn($"Failed to process '{verb}' command");
                }
            }
            else
            {
                _log.Warn($"Timeout when processing '{verb}' command");
            }
        }

        /// <summary>
        /// Follows the same path as OutgoingCall but calls IncomingCall on the device and marks the
        /// Call as Incoming. Unlike OutgoingCall, the posted work does not check IsFunctional
        /// again.
        /// </summary>
        public void IncomingCall(string callId, string remoteAddress, string remoteName)
        {
            if (!IsFunctional) return;
            _log.Info($"IncomingCall(callId: {callId}, address: {remoteAddress}, name: {remoteName})");

            var state = new AsyncState();

            _syncContext.Post(_ =>
            {
                var result = false;
                try
                {
                    if (!TryGetActiveDevice(out var activeDevice)) return;

                    if (activeDevice.State != DeviceState.Active) return;

                    if (TryGetCallSafe(callId, out var call, false)) return;

                    var remoteAddressInfo = new ContactInfo();
                    if (!string.IsNullOrWhiteSpace(remoteAddress))
                    {
                        remoteAddressInfo.Number = remoteAddress;
                    }
                    if (!string.IsNullOrWhiteSpace(remoteName))
                    {
                        remoteAddressInfo.Name = remoteName;
                    }

                    var yealinkCallId = CreateYealinkCallId();
                    var returnCode = activeDevice.Device.IncomingCall(yealinkCallId, remoteAddressInfo);
                    LogResult("Incoming call", returnCode);

                    result = returnCode == CallReturn.SUCCESS;
                    if (result)
                    {
                        call = new Call(callId, yealinkCallId);
                        call.InitialDirection = CallDirection.Incoming;
                        if (!string.IsNullOrWhiteSpace(remoteAddress))
                        {
                            call.RemoteAddress = remoteAddress;
                        }
                        if (!string.IsNullOrWhiteSpace(remoteName))
                        {
                            call.RemoteName = remoteName;
                        }
                        RegisterCall(call);
                    }
                }
                catch (Exception ex)
                {
                    _log.Error("Error when processing new incoming call", ex);
                }
                finally
                {
                    state.Result = result;
                }
            }, state);

            WaitForAndLogResult(state);

        }

        /// <summary>
        /// Answers only calls that are already mapped. A call first registered as Outgoing is
        /// reported as success without any device command.
        /// </summary>
        public void AnsweredCall(string callId)
        {
            if (!IsFunctional) return;

            _log.Info($"AnsweredCall(callId: {callId})");

            var state = new AsyncState();

            _syncContext.Post(_ =>
            {
                var result = false;
                try
                {
                    if (!IsFunctional) return;

                    if (!TryGetActiveDevice(out var activeDevice)) return;

                    if (activeDevice.State != DeviceState.Active) return;

                    if (!TryGetCallSafe(callId, out var call, false)) return;

                    if (call.InitialDirection == CallDirection.Outgoing)
                    {
                        // Calling answer on an outgoing call is not allowed.
                        result = true;
                        return;
                    }

                    var returnCode = activeDevice.Device.AnswerCall(call.YealinkCallId);
                    LogResult("Answer call", returnCode);

                    result = returnCode == CallReturn.SUCCESS;
                }
                catch (Exception ex)
                {
                    _log.Error("Error when processing answered call", ex);
                }
                finally
                {
                    state.Result = result;
                }

            }, state);

            WaitForAndLogResult(state);
        }

        /// <summary>
        /// Requires a mapped call and device hold support. The remote name and address are taken
        /// from the stored Call, which were set only if they were non-blank when the call was
        /// created.
        /// </summary>
        public void HoldCall(string callId)
        {
            if (!IsFunctional) return;
            _log.Info($"HoldCall(callId: {callId})");

            var state = new AsyncState();

            _syncContext.Post(_ =>
            {
                var result = false;
                try
                {
                    if (!TryGetActiveDevice(out var activeDevice)) return;

                    if (activeDevice.State != DeviceState.Active) return;

                    if (!TryGetCallSafe(callId, out var call, false))
                    {
                        _log.Warn($"Unknown callid {callId}, ignoring request");
                        return;
                    }

                    if (!activeDevice.Device.IsHoldSupport())
                    {
                        _log.Warn("This device does not support placing calls onhold");
                        return;
                    }

                    
                    var remoteHoldAddress = new ContactInfo();
                    remoteHoldAddress.Name = call.RemoteName;
                    remoteHoldAddress.Number = call.RemoteAddress;

                    var returnCode = activeDevice.Device.HoldCall(call.YealinkCallId, remoteHoldAddress);
                    LogResult("Put call on hold", returnCode);

                    result = returnCode == CallReturn.SUCCESS;
                }
                catch (Exception ex)
                {
                    _log.Error("Error when processing hold call", ex);
                }
                finally
                {
                    state.Result = result;
                }

            }, state);

            WaitForAndLogResult(state);
        }

        /// <summary>
        /// Gated by IsHoldSupport, the same check HoldCall uses, before ResumeCall is sent.
        /// </summary>
        public void ResumeCall(string callId)
        {
            if (!IsFunctional) return;
            _log.Info($"ResumeCall(callId: {callId})");

            var state = new AsyncState();

            _syncContext.Post(_ =>
            {
                var result = false;
                try
                {
                    if (!TryGetActiveDevice(out var activeDevice)) return;

                    if (activeDevice.State != DeviceState.Active) return;

                    if (!TryGetCallSafe(callId, out var call, false))
                    {
                        _log.Warn($"Unknown callid {callId}, ignoring request");
                        return;
                    }

                    if (!activeDevice.Device.IsHoldSupport())
                    {
                        _log.Warn("This device does not support placing calls onhold");
                        return;
                    }

                    var returnCode = activeDevice.Device.ResumeCall(call.YealinkCallId);
                    LogResult("Resume call", returnCode);

                    result = returnCode == CallReturn.SUCCESS;
                }
                catch (Exception ex)
                {
                    _log.Error("Error when processing resume call", ex);
                }
                finally
                {
                    state.Result = result;
                }

            }, state);

            WaitForAndLogResult(state);
        }

        /// <summary>
        /// Requires a mapped call and IsMuteSupported. The device command and the update of the
        /// Call's mute flag happen in the private MuteCall overload.
        /// </summary>
        public void MuteCall(string callId, bool mute)
        {
            if (!IsFunctional) return;
            _log.Info($"MuteCall(callId: {callId}, mute={mute})");

            var state = new AsyncState();

            _syncContext.Post(_ =>
            {
                var result = false;
                try
                {
                    if (!TryGetActiveDevice(out var activeDevice)) return;

                    if (activeDevice.State != DeviceState.Active) return;

                    if (!TryGetCallSafe(callId, out var call, false))
                    {
                        _log.Warn($"Unknown callid {callId}, ignoring request");
                        return;
                    }

                    if (!activeDevice.Device.IsMuteSupported())
                    {
                        _log.Warn("This device does not support placing calls onhold");
                        return;
                    }

                    result = this.MuteCall(activeDevice.Device, call, mute);
                }
                catch (Exception ex)
                {
                    _log.Error($"Error when processing mute call: {mute} request", ex);
                }
                finally
                {
                    state.Result = result;
                }

            }, state);

            WaitForAndLogResult(state);
        }

        public bool IsActiveDeviceMuted()
        {
            _log.Info($"IsActiveDeviceMuted()");

            var activeDevice = _activeDevice;
            if (activeDevice == null)
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Removes the mapping only when the device reports SUCCESS. After a failed terminate, the
        /// call id stays mapped and later commands can still find it.
        /// </summary>
        public void TerminateCall(string callId)
        {
            if (!IsFunctional) return;
            _log.Info($"TerminateCall(callId: {callId})");

            var state = new AsyncState();

            _syncContext.Post(_ =>
            {
                var result = false;
                try
                {
                    if (!TryGetActiveDevice(out var activeDevice)) return;

                    if (activeDevice.State != DeviceState.Active) return;

                    if (!TryGetCallSafe(callId, out var call, false)) return;

                    var returnCode = activeDevice.Device.TerminateCall(call.YealinkCallId);
                    LogResult("Terminate call", returnCode);

                    result = returnCode == CallReturn.SUCCESS;
                    if (result)
                    {
                        RemoveCallSafe(call.WPCallId);
                    }
                }
                catch (Exception ex)
                {
                    _log.Error("Error when terminating call", ex);
                }
                finally
                {
                    state.Result = result;
                }

            }, state);

            WaitForAndLogResult(state);
        }

        /// <summary>
        /// Tells the integration service the softphone is ready and records the logged-on flag. The
        /// explicit verb gives the log "LoggedOn()" instead of the bare member name.
        /// </summary>
        public void LoggedOn()
        {
            if (!IsFunctional) return;
            _log.Info("LoggedOn()");

            var state = new AsyncState();

            _syncContext.Post(_ =>
            {
                var result = false;
                try
                {
                    if (!IsFunctional) return;

                    _log.Info("Signalling softphone ready to process events");
                    _integrationService.SetSoftphoneReady(true);

                    _isLoggedOn = true;
                    result = true;
                }
                catch (Exception ex)
                {
                    _log.Error("Error when processing logged on event", ex);
                }
                finally
                {
                    state.Result = result;
                }
            }, state);

            WaitForAndLogResult(state, nameof(LoggedOn) + "()");
        }

        /// <summary>
        /// The reverse of LoggedOn. The softphone is reported as not ready, the same signal
        /// DeviceService_DeviceDetached sends when it removes a device.
        /// </summary>
        public void LoggedOff()
        {
            if (!IsFunctional) return;
            _log.Info("LoggedOff()");

            var state = new AsyncState();

            _syncContext.Post(_ =>
            {
                var result = false;
                try
                {
                    if (!IsFunctional) return;

                    _log.Info("Signalling softphone not ready to process events");
                    _integrationService.SetSoftphoneReady(false);

                    _isLoggedOn = false;
                    result = true;
                }
                catch (Exception ex)
                {
                    _log.Error("Error when processing logged off event", ex);
                }
                finally
                {
                    state.Result = result;
                }
            }, state);

            WaitForAndLogResult(state, nameof(LoggedOff) + "()");
        }

        /// <summary>
        /// Needs only an Active device, not a call. Result is set to true whatever SetRing returns;
        /// its return code is only logged.
        /// </summary>
        public void StartSoundPlayback()
        {
            if (!IsFunctional) return;
            _log.Info("StartSoundPlayback()");

            var state = new AsyncState();

            _syncContext.Post(_ =>
            {
                var result = false;
                try
                {
                    if (!TryGetActiveDevice(out var activeDevice)) return;

                    if (activeDevice.State != DeviceState.Active) return;

                    var returnCode = activeDevice.Device.SetRing(true);
                    LogResult("Start ringing", returnCode);
                    result = true;
                }
                catch (Exception ex)
                {
                    _log.Error("Error when signalling start sound playback", ex);
                }
                finally
                {
                    state.Result = result;
                }

            }, state);

            WaitForAndLogResult(state);

        }

        /// <summary>
        /// The mirror of StartSoundPlayback with SetRing(false). It reports success the same way,
        /// whatever the device returns.
        /// </summary>
        public void StopSoundPlayback()
        {
            if (!IsFunctional) return;
            _log.Info("StopSoundPlayback()");

            var state = new AsyncState();

            _syncContext.Post(_ =>
            {
                var result = false;
                try
                {
                    if (!TryGetActiveDevice(out var activeDevice)) return;

                    if (activeDevice.State != DeviceState.Active) return;

                    var returnCode = activeDevice.Device.SetRing(false);
                    LogResult("Stop ringing", returnCode);
                    result = true;
                }
                catch (Exception ex)
                {
                    _log.Error("Error when signalling stop sound playback", ex);
                }
                finally
                {
                    state.Result = result;
                }

            }, state);

            WaitForAndLogResult(state);
        }

        /// <summary>
        /// Sends mute or unmute for the call's device id. Call.IsMuted is updated only when the
        /// device returns SUCCESS, so a failed command leaves the local flag as it was. Exceptions
        /// are logged and turned into a false result.
        /// </summary>
        private bool MuteCall(IDevice device, Call call, bool mute)
        {
            try
            {
                CallReturn returnCode;
                if (mute)
                {
                    returnCode = device.MuteCall(call.YealinkCallId);
                    LogResult("Mute call", returnCode);
                }
                else
                {
                    returnCode = device.UnmuteCall(call.YealinkCallId);
                    LogResult("Unmute call", returnCode);
                }

                var result = returnCode == CallReturn.SUCCESS;
                if (returnCode == CallReturn.SUCCESS)
                {
                    call.IsMuted = mute;
                }

                return result;
            }
            catch (Exception ex)
            {
                _log.Error($"Error when changing muteState for wp-call: {call.WPCallId}, yl-call: {call.YealinkCallId}, into: {mute}", ex);
            }

            return false;
        }

        /// <summary>
        /// Throws for a null device. Returns silently when the device does not support a busylight.
        /// Otherwise the SDK return code is only logged.
        /// </summary>
        private void SetBusyLightStatus(IDevice device, UsbBusylight newStatus)
        {
            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }

            if (!device.IsBusylightSupported())
            {
                return;
            }

            LogResult($"SetBusyLightStatus() : device:{device.DeviceId} => {newStatus}", device.SetBusylightStatus(newStatus));
        }

        /// <summary>
        /// Reads the field once into the out parameter, so the caller keeps working with that
        /// snapshot even if an attach or detach event replaces the field meanwhile.
        /// </summary>
        private bool TryGetActiveDevice(out DeviceInfo activeDevice)
        {
            activeDevice = _activeDevice;
            if (activeDevice == null)
            {
                _log.Warn($"  No active device found");
            }
            else
            {
                _log.Info($"  Using active deviceId: {activeDevice.Device.DeviceId}, {activeDevice.Device.Name}, state: {activeDevice.State}");
            }

            return activeDevice != null;
        }

        /// <summary>
        /// Increments under the call-map lock, so concurrent callers get distinct ids.
        /// </summary>
        private int CreateYealinkCallId()
        {
            lock (_callMapping)
            {
                _highestUsedYealinkCallId += 1;
                return _highestUsedYealinkCallId;
            }
        }

        /// <summary>
        /// The indexer overwrites any existing entry for the same softphone id. The creating
        /// commands return early for already-mapped ids, so they do not reach this.
        /// </summary>
        private void RegisterCall(Call call)
        {
            lock (_callMapping)
            {
                _callMapping[call.WPCallId] = call;
            }
        }

        /// <summary>
        /// A hit also updates LastActiveCall, so every command that looks up a call changes which
        /// call the mute and ringer buttons act on. Every caller here passes false for
        /// enableWarning. Dictionary lookup throws for a null key, and the callers' catch blocks
        /// log that.
        /// </summary>
        private bool TryGetCallSafe(string callId, out Call call, bool enableWarning = false)
        {
            lock (_callMapping)
            {
                if (_callMapping.TryGetValue(callId, out call))
                {
                    _log.Info($"  Wp-CallId: {callId} => Yl-CallId: {call.YealinkCallId}");
                    LastActiveCall = call;
                    return true;
                }
            }

            if (enableWarning)
            {
                _log.Warn($"Unknown callId [{callId}]");
            }

            return false;
        }

        /// <summary>
        /// Returns false when the id is not mapped.
        /// </summary>
        private bool RemoveCallSafe(string callId)
        {
            lock (_callMapping)
            {
                return _callMapping.Remove(callId);
            }
        }

        private void LogResult(string callingOperation, bool returnCode)
        {
            _log.Info($"{callingOperation} returned: {returnCode}");
        }

        /// <summary>
        /// The LogResult overloads differ only in the type of result they format. The SDK enum
        /// overloads print SUCCESS for the success value and the enum name for anything else.
        /// </summary>
        private void LogResult(string callingOperation, YealinkUsbSDK.CallReturn returnCode)
        {
            var result = (returnCode == CallReturn.SUCCESS) ? "SUCCESS" : returnCode.ToString();
            _log.Info($"{callingOperation} returned: {result}");
        }

        private void LogResult(string callingOperation, YealinkUsbSDK.ReturnCodeDef returnCode)
        {
            var result = (returnCode == YealinkUsbSDK.ReturnCodeDef.SUCCESS) ? "SUCCESS" : returnCode.ToString();
            _log.Info($"{callingOperation} returned: {result}");
        }


        /// <summary>
        /// Uninitialize runs only on the disposing path. The finalizer path only logs.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (_isDisposed) return;

            _log.Verbose("Disposing..");

            if (disposing)
            {
                // Free managed resources.
                Uninitialize();
            }

            _isDisposed = disposing;
        }

        ~Yealink()
        {
            Dispose(false);
        }


        /// <summary>
        /// SuppressFinalize runs before cleanup, so the finalizer does not run for an explicitly
        /// disposed instance.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
            Dispose(true);
        }
    }
}
