/*
 * Tracks the platform's audio devices and decides which device serves each kind: playback,
 * capture, ringer and speakerphone. Platform add, remove and default-change events, and each known
 * device's State changes, all lead into SetDeviceForKind, which picks a device from the preferred
 * id, the current default, or a known device. SetSelectedMediaDevice then stores the pick, pushes
 * it to the softphone module, raises SelectedDeviceChanged and updates a health report.
 * Speakerphone mode swaps playback and capture for the devices in a separate speakerphone map and
 * reverts to the normal selection when it is switched off. StartMediaMonitors must run before the
 * event-driven paths have devices to work with, and SetSoftphone pushes the current selection
 * whenever a module is attached.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Welnolin;
using Welnolin.Log;
using Welnolin.Media;
using Welnolin.LanbeNo.Softphone;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Infrastructure.Properties;
using MediaDeviceKind = LanbeNo.Ui.Infrastructure.MediaDeviceKind;

namespace LanbeNo.Ui.Services
{
    /// <summary>
    /// Shared state: the known-device list is guarded by _knownDevicesLock and the selection map by
    /// _selectedDevicesLock, while the default, preferred and speakerphone maps are not locked.
    /// </summary>
    public sealed class MediaDeviceManager : IMediaDeviceManager, IDisposable
    {
        private bool _disposed;
        private readonly LogWriter _log;

        private readonly ClientService _clientService;

        /// <summary>
        /// Changes only through the SpeakerphoneActive setter, which stores true only after the
        /// speakerphone devices were actually selected.
        /// </summary>
        private bool _isSpeakerphoneActive;

        #region IMediaDeviceManager Implementation
        public event EventHandler<SpeakerPhoneStateChangedEventArgs> SpeakerPhoneStateChanged;
        public event EventHandler<MicrophoneStateChangedEventArgs> MicrophoneStateChanged;
        public event EventHandler<SelectedDeviceChangedEventArgs> SelectedDeviceChanged;
        public event EventHandler<MediaTransportChangedEventArgs> MediaTransportChanged;
        #endregion

        #region Local Members

        /// <summary>
        /// Every device the manager is subscribed to, including the two null devices. LoadDevice
        /// and UnloadDevice keep the list and the PropertyChanged subscriptions in step.
        /// </summary>
        private readonly IList<MediaDevice> _knownDevices = new List<MediaDevice>();

        private readonly object _knownDevicesLock = new object();
        private SPModule _softphoneModule;
        private SPMediaManager _mediaManager;
        private SPMediaTransport _mediaTransport;
        private string _mediaTransportName;
        /// <summary>
        /// Preferred device id per kind, where the string "DEFAULT" means follow the platform
        /// default. A kind missing from the map is treated as "DEFAULT" by SetDeviceForKind.
        /// </summary>
        private IDictionary<MediaDeviceKind, string> _preferredDeviceIds = new Dictionary<MediaDeviceKind, string>();

        /// <summary>
        /// Last known platform default per kind. SetDefaultDevice compares against it to tell
        /// whether a default-change event really changed anything.
        /// </summary>
        private IDictionary<MediaDeviceKind, MediaDevice> _defaultDevices = new Dictionary<MediaDeviceKind, MediaDevice>();

        /// <summary>
        /// The device in use per kind. A kind with no real device holds a platform null device
        /// rather than being removed.
        /// </summary>
        private IDictionary<MediaDeviceKind, MediaDevice> _selectedDevices = new Dictionary<MediaDeviceKind, MediaDevice>();

        /// <summary>
        /// Devices to switch to when speakerphone mode turns on, keyed by AudioPlayback and
        /// AudioCapture, and filled by LoadSpeakerPhoneDevice.
        /// </summary>
        private IDictionary<MediaDeviceKind, MediaDevice> _speakerPhoneDevices = new Dictionary<MediaDeviceKind, MediaDevice>();

        private readonly object _selectedDevicesLock = new object();

        /// <summary>
        /// Starts as true, so the first capture device that reports unmuted raises a
        /// MicrophoneStateChanged event.
        /// </summary>
        private bool _microphoneMuted = true;

        /// <summary>
        /// Last health report per health key, such as "audioDeviceAudioCapture". A new report is
        /// sent only when it differs from this one.
        /// </summary>
        private readonly IDictionary<string, IHealthReport> _healthForKinds = new Dictionary<string, IHealthReport>();

        private readonly NullAudioPlaybackDevice _nullPlaybackDevice = new NullAudioPlaybackDevice();

        private readonly NullAudioCaptureDevice _nullCaptureDevice = new NullAudioCaptureDevice();

        #endregion

        /// <summary>
        /// Preferred ids are reset here so SetDeviceForKind finds "DEFAULT" for the three main
        /// kinds even before StartMediaMonitors runs.
        /// </summary>
        internal MediaDeviceManager(ClientService clientService)
        {
            _log = Platform.Current.GetLogWriter("Audio")["DeviceManager"];
            _log.Level = LogLevel.Verbose;
            _clientService = clientService;
            ResetPreferredDeviceIds();
        }

        #region Public Properties

        public bool MicrophoneMuted
        {
            get { return _microphoneMuted; }
            private set
            {
                // MicrophoneStateChanged is raised only on a real change, so repeated mutes with
                // the same value stay silent.
                if (_microphoneMuted != value)
                {
                    _microphoneMuted = value;
                    SendMicrophoneStateChanged(value);
                }
            }
        }

        /// <summary>
        /// True only when some speakerphone entry is a real playback device in the Active state.
        /// Null devices and capture entries never count.
        /// </summary>
        public bool IsSpeakerPhoneConfigured
        {
            get
            {
                var isConfigured = false;
                // The field is copied to a local so the null check and the loop see the same
                // dictionary instance.
                var speakerPhoneDevices = _speakerPhoneDevices;
                if (speakerPhoneDevices != null &&
                    speakerPhoneDevices.Any())
                {
                    foreach (var device in speakerPhoneDevices.Values)
                    {
                        if (device == null ||
                            device is NullAudioCaptureDevice ||
                            device is NullAudioPlaybackDevice)
                            continue;

                        if (device.Kind == Welnolin.Media.MediaDeviceKind.AudioPlayback &&
                            device.State == MediaDeviceState.Active)
                        {
                            isConfigured = true;
                            break;
                        }
                    }
                }

                return isConfigured;
            }
        }

        public bool SpeakerphoneActive
        {
            get { return _isSpeakerphoneActive; }
            set
            {
                // Setting the current value is a no-op, so ToggleSpeakerphone and
                // EvaluateDeviceStateChange can assign freely.
                if (_isSpeakerphoneActive == value) return;

                // Turning off always reports success. Turning on reports success only if the
                // speakerphone playback device exists and is Active.
                var effectiveValue = SetSpeakerPhoneState(value);
                if (_log.IsVerboseEnabled) _log.Verbose($"SpeakerphoneActive Changed To: {effectiveValue}");

                var cachedvalue = _isSpeakerphoneActive;
                // Example: activation is requested but the speakerphone playback device is
                // Disabled. SetSpeakerPhoneState returns false, the flag stays false, and
                // listeners are sent false so a UI toggle can snap back.
                if (effectiveValue)
                {
                    _isSpeakerphoneActive = value;
                    SendSpeakerphoneStateChanged(value);
                }
                else
                {
                    SendSpeakerphoneStateChanged(cachedvalue);
                }
            }
        }

        public void DeactivateSpeakerPhone()
        {
            // Does nothing when speakerphone mode is already off.
            if (_isSpeakerphoneActive)
            {
                if (_log.IsVerboseEnabled) _log.Verbose("Deactivating speakerphone..");
                // Uses the setter protocol for switching back to the cached state
                SpeakerphoneActive = false;
            }
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers such as SetDeviceForKind can enumerate
        /// it while devices are added or removed on other threads.
        /// </summary>
        public IReadOnlyList<MediaDevice> KnownDevices
        {
            get
            {
                IReadOnlyList<MediaDevice> devices = null;
                lock (_knownDevicesLock)
                {
                    if (_knownDevices != null)
                    {
                        devices = new List<MediaDevice>(_knownDevices);
                    }
                }

                return devices;
            }
        }

        /// <summary>
        /// Returns a snapshot copy taken under the lock; later selection changes do not show up in
        /// a dictionary already returned.
        /// </summary>
        public IReadOnlyDictionary<MediaDeviceKind, MediaDevice> SelectedDevices
        {
            get
            {
                IReadOnlyDictionary<MediaDeviceKind, MediaDevice> selectedDevices = null;
                lock (_selectedDevicesLock)
                {
                    if (_selectedDevices != null)
                    {
                        selectedDevices = new Dictionary<MediaDeviceKind, MediaDevice>(_selectedDevices);
                    }
                }

                return selectedDevices;
            }
        }

        public SPMediaTransport MediaTransport => _mediaTransport;

        /// <summary>
        /// The comparison ignores case, so a name that differs only in casing is not stored. For
        /// example, "udp" stays in place when "UDP" arrives. A null value is stored as "".
        /// </summary>
        public string MediaTransportName
        {
            get { return _mediaTransportName; }
            private set
            {
                if (!string.Equals(_mediaTransportName, value, StringComparison.InvariantCultureIgnoreCase))
                {
                    _mediaTransportName = value ?? "";
                }
            }
        }

        #endregion

        /// <summary>
        /// Subscribed to each known device in LoadDevice. Only a State change affects the
        /// selection; Enabled and Kind changes are just logged.
        /// </summary>
        private void OnDeviceOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (!(sender is MediaDevice mediaDevice) || propertyChangedEventArgs == null)
            {
                return;
            }

            if (_log.IsDebugEnabled)
            {
                _log.Debug($" ---> OnDeviceOnPropertyChanged ({mediaDevice}, {propertyChangedEventArgs.PropertyName})");
            }

            try
            {
                // Property names are compared as plain strings, so a property that is renamed on
                // MediaDevice would silently stop matching here.
                switch (propertyChangedEventArgs.PropertyName)
                {
                    case "State":
                        if (_log.IsVerboseEnabled)
                        {
                            _log.Verbose($"       State Property Changed ({mediaDevice}) = '{mediaDevice.State}'");
                        }

                        EvaluateDeviceStateChange(mediaDevice);
                        break;
                    case "Enabled":
                        if (_log.IsVerboseEnabled)
                        {
                            _log.Verbose($"       Enabled Property Changed ({mediaDevice}) = '{mediaDevice.Enabled}'");
                        }

                        EvaluateDeviceEnabledChange(mediaDevice);
                        break;
                    case "Kind":
                        if (_log.IsVerboseEnabled)
                        {
                            _log.Verbose($"       Kind Property Changed ({mediaDevice}) = '{mediaDevice.Kind}'");
                        }

                        EvaluateDeviceKindChange(mediaDevice);
                        break;
                }
            }
            catch (PlatformUninitializedException)
            {
                // Expected from worker thread
            }
        }

        /// <summary>
        /// Platform callback for a removed device. UnloadDevice also replaces the device in any
        /// kind it was selected for.
        /// </summary>
        private void OnMediaDeviceRemoved(MediaDevice device)
        {
            if (device == null)
            {
                return;
            }

            if (_log.IsDebugEnabled)
            {
                _log.Debug($" ---> OnMediaDeviceRemoved({device})");
            }

            UnloadDevice(device);
        }

        /// <summary>
        /// Platform callback for a new device. The device is only added to the known list; the
        /// selection changes later, through a State change or a default change.
        /// </summary>
        private void OnMediaDeviceAdded(MediaDevice device)
        {
            if (device == null)
            {
                return;
            }

            if (_log.IsDebugEnabled)
            {
                _log.Debug($" ---> OnMediaDeviceAdded({device})");
            }

            LoadDevice(device);
        }

        private void OnMediaDefaultDeviceChanged(object sender, DefaultMediaDeviceChangedEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            if (_log.IsDebugEnabled)
            {
                _log.Debug($" ---> OnMediaDefaultDeviceChanged({e.Device}, {e.Kind}, {e.Role})");
            }

            // Starts from the platform null device for the kind and uses the event's device only
            // when HaveDevice is set, so the cache never holds null.
            var device = Platform.Current.Media.GetNullMediaDevice(e.Kind);
            if (e.HaveDevice)
                device = e.Device;

            var lanbeNoDeviceKind = WelnolinDeviceKindToLanbeNoDeviceKind(e.Kind);
            // When the default's DeviceId matches the cached one, the event is ignored and no
            // reselection happens.
            var isChanged = SetDefaultDevice(lanbeNoDeviceKind, device);
            if (isChanged == false)
                return;

            SetDeviceForKind(lanbeNoDeviceKind);
            // SpeakerPhone maps to the platform playback kind but never maps back from it, so a
            // playback default change must reselect SpeakerPhone explicitly.
            if (e.Kind == Welnolin.Media.MediaDeviceKind.AudioPlayback)
                SetDeviceForKind(MediaDeviceKind.SpeakerPhone);
        }

        private void OnMicrophoneCaptureChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Stores the module first so SetSoftphoneAudioDevice, called inside the loop, targets it.
        /// An empty or null selection returns before devices are pushed and before the media
        /// manager is updated.
        /// </summary>
        internal void SetSoftphone(SPModule softphone)
        {
            if (_log.IsDebugEnabled) _log.Debug($"SetSoftphone({softphone})");
            _softphoneModule = softphone;
            var selectedDevices = _selectedDevices;
            if (selectedDevices == null ||
                selectedDevices.Any() == false)
                return;

            if (softphone != null)
            {
                if (_log.IsVerboseEnabled) _log.Verbose("New Softphone set and SelectedDevices is NOT null so will load devices to Softphone");
                // For each selected kind, the health is refreshed, the mute state is copied from
                // the capture device, and the device is handed to the new module. SpeakerPhone
                // entries are skipped by SetSoftphoneAudioDevice.
                lock (_selectedDevicesLock)
                {
                    foreach (var kv in selectedDevices)
                    {
                        ValidateSoftphoneHealth(kv.Key, kv.Value);
                        if (kv.Key == MediaDeviceKind.AudioCapture)
                        {
                            if (kv.Value?.Capture != null)
                            {
                                MicrophoneMuted = kv.Value.Capture.IsMuted;
                            }
                        }

                        SetSoftphoneAudioDevice(kv.Key, kv.Value);
                    }
                }
            }

            // A null module clears the media manager and transport as well; StopSoftphone relies
            // on this path.
            UpdateMediaManager(softphone?.MediaManager);
        }

        /// <summary>
        /// The subscription added here is removed only in StopSoftphone, which detaches the old
        /// manager before calling SetSoftphone(null).
        /// </summary>
        private void UpdateMediaManager(SPMediaManager mediaManager)
        {
            _mediaManager = mediaManager;
            UpdateMediaTransport(mediaManager?.CurrentTransport);
            if (mediaManager != null)
            {
                mediaManager.PropertyChanged += OnMediaManager_PropertyChanged;
            }
        }

        /// <summary>
        /// Swaps the transport subscription from the old instance to the new one, so only the
        /// current transport raises MediaTransportChanged. A null transport gives an empty name.
        /// </summary>
        private void UpdateMediaTransport(SPMediaTransport mediaTransport)
        {
            var oldMediaTransport = _mediaTransport;
            _mediaTransport = mediaTransport;

            if (oldMediaTransport != null)
            {
                oldMediaTransport.PropertyChanged -= OnMediaTransport_PropertyChanged;
            }

            string mediaTransportName = null;
            if (mediaTransport != null)
            {
                mediaTransportName = mediaTransport.TransportName;
                mediaTransport.PropertyChanged += OnMediaTransport_PropertyChanged;
            }

            MediaTransportName = mediaTransportName;

            // Runs on every swap, including a swap to null, so the health service always reflects
            // the current transport.
            ValidateMediaTransportHealth(mediaTransport);
        }

        /// <summary>
        /// Publishes under the "SoftphoneStatus" health key with a fresh report built from the
        /// transport, which may be null.
        /// </summary>
        private void ValidateMediaTransportHealth(SPMediaTransport mediaTransport)
        {
            var healthReport = new AudioMediaTransportHealthReport("AudioTransport");
            healthReport.SetMediaTransport(mediaTransport);

            ClientService.ClientContext.HealthService.SetHealthState("SoftphoneStatus",
                healthReport, false);
        }

        /// <summary>
        /// Only a CurrentTransport change matters; the new transport is read back from the stored
        /// manager rather than from the sender.
        /// </summary>
        private void OnMediaManager_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SPMediaManager.CurrentTransport))
            {
                UpdateMediaTransport(_mediaManager.CurrentTransport);
            }
        }

        /// <summary>
        /// The name is refreshed only for TransportName changes, but MediaTransportChanged is
        /// raised for every property change on the transport, carrying the current name.
        /// </summary>
        private void OnMediaTransport_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SPMediaTransport.TransportName))
            {
                MediaTransportName = _mediaTransport?.TransportName ?? "";
            }

            MediaTransportChanged?.Invoke(this, new MediaTransportChangedEventArgs(_mediaTransportName ?? ""));
        }

        /// <summary>
        /// The field is cleared before the handler is removed so that no code path reads a manager
        /// that is being detached.
        /// </summary>
        public void StopSoftphone()
        {
            if (_log.IsDebugEnabled) _log.Debug("StopSoftphone()");
            var mediaManager = _mediaManager;
            _mediaManager = null;
            if (mediaManager != null)
            {
                mediaManager.PropertyChanged -= OnMediaManager_PropertyChanged;
            }

            SetSoftphone(null);
        }

        /// <summary>
        /// Support is decided by the platform's metadata for the URI, using the IsValid flag of its
        /// Value.
        /// </summary>
        public bool IsSupportedMedia(Uri mediaUri)
        {
            var metadata = Platform.Current.Media.GetMediaSourceMetadata(mediaUri);
            return metadata.Value.IsValid;
        }

        public bool IsSupportedMedia(FileInfo file)
        {
            var uri = new Uri(new Uri($"file:///"), new Uri(file.FullName.Replace('\\', '/')));
            return IsSupportedMedia(uri);
        }
        
        /// <summary>
        /// Returns null when the kind has no entry, logging a warning. A kind whose entry holds a
        /// null device returns that device, not null.
        /// </summary>
        public MediaDevice GetSelectedDeviceForKind(MediaDeviceKind kind)
        {
            MediaDevice foundDevice = null;
            lock (_selectedDevicesLock)
            {
                if (_selectedDevices?.TryGetValue(kind, out foundDevice) == false)
                {
                    _log.Warn($"Did not find selected device for kind {kind}");
                }
            }

            if (foundDevice != null)
            {
                _log?.Verbose($"GetSelectedDeviceForKind({kind}) -> {foundDevice}");
            }

            return foundDevice;
        }
        
        /// <summary>
        /// Order matters. The null devices and the platform devices are loaded first, so the
        /// selection steps below can find them in KnownDevices. A failure while enumerating devices
        /// is logged, and startup continues with whatever was loaded.
        /// </summary>
        public void StartMediaMonitors()
        {
            if (_log.IsDebugEnabled) _log.Debug("StartMediaMonitors()");
            var media = Platform.Current?.Media;
            if (media != null)
            {
                LoadDevice(_nullPlaybackDevice);
                LoadDevice(_nullCaptureDevice);

                var currentDeviceList = media.GetMediaDevices();
                if (_log.IsVerboseEnabled) _log.Verbose(" ============== [ Loading all known devices ] ============== ");
                try
                {
                    var mediaDevices = currentDeviceList?.ToArray();
                    if (mediaDevices == null)
                    {
                        _log.Warn("Unable to find any devices to load.");
                    }
                    else
                    {
                        foreach (var device in mediaDevices)
                        {
                            LoadDevice(device);
                        }
                    }
                }
                catch (Exception e)
                {
                    _log.Error("Error when loading available devices", e);
                }

                if (_log.IsVerboseEnabled) _log.Verbose(" ============== [ Done loading all known devices ] ============== ");

                // Preferences go back to "DEFAULT" here, discarding any earlier
                // SetPreferredDeviceId call. Then the defaults are cached and every kind is
                // selected from them, and the devices chosen in the settings are applied over them.
                ResetPreferredDeviceIds();
                LoadDefaultDevices();
                ResetSelectedDevicesToDefault();
                ApplyStoredDevice(SettingsTypeId.PlaybackAudioDevice, MediaDeviceKind.AudioPlayback, false);
                ApplyStoredDevice(SettingsTypeId.CaptureAudioDevice, MediaDeviceKind.AudioCapture, false);
                ApplyStoredDevice(SettingsTypeId.RingerAudioDevice, MediaDeviceKind.AudioRinger, false);
                ApplyStoredDevice(SettingsTypeId.SpeakerPhonePlaybackAudioDevice, MediaDeviceKind.AudioPlayback, true);
                ApplyStoredDevice(SettingsTypeId.SpeakerPhoneCaptureAudioDevice, MediaDeviceKind.AudioCapture, true);

                // Subscriptions are added last, after the initial selection, so platform events
                // never act on a half-built selection. A second call would subscribe the handlers
                // again.
                media.DefaultDeviceChanged += OnMediaDefaultDeviceChanged;
                media.DeviceAdded += OnMediaDeviceAdded;
                media.DeviceRemoved += OnMediaDeviceRemoved;
            }
            else
            {
                _log.Warn("Failed to StartMediaMonitors because Platform.Current is null or Platform.Current.Media is null");
            }
        }

        /// <summary>
        /// Only detaches the platform events. Known devices, selections and device subscriptions
        /// stay as they are.
        /// </summary>
        public void StopMediaMonitors()
        {
            if (_log.IsDebugEnabled) _log.Debug("StopMediaMonitors()");
            var media = Platform.Current?.Media;
            if (media != null)
            {
                media.DefaultDeviceChanged -= OnMediaDefaultDeviceChanged;
                media.DeviceAdded -= OnMediaDeviceAdded;
                media.DeviceRemoved -= OnMediaDeviceRemoved;
            }
            else
            {
                _log.Warn("Failed to StopMediaMonitors because Platform.Current is null or Platform.Current.Media is null");
            }
        }

        /// <summary>
        /// Goes through the setter, so activation can fail and leave the mode off.
        /// </summary>
        public void ToggleSpeakerphone()
        {
            SpeakerphoneActive = !_isSpeakerphoneActive;
        }

        /// <summary>
        /// With speakerphone on, the speakerphone capture device is muted; otherwise the selected
        /// capture device is. If neither map has a capture entry, nothing happens and no event is
        /// raised.
        /// </summary>
        public void MuteMicrophone(bool muted)
        {
            MediaDevice mediaDevice;
            if (_isSpeakerphoneActive == true &&
                _speakerPhoneDevices.TryGetValue(MediaDeviceKind.AudioCapture, out mediaDevice))
            {
                if (_log.IsDebugEnabled) _log.Debug($"MuteMicrophone({muted}) : Muting speakerphone device");
                MuteMicrophone(mediaDevice, muted);
            }
            else if (_selectedDevices != null &&
                _selectedDevices.TryGetValue(MediaDeviceKind.AudioCapture, out mediaDevice))
            {
                if (_log.IsDebugEnabled) _log.Debug($"MuteMicrophone({muted}) : Muting device");
                MuteMicrophone(mediaDevice, muted);
            }
        }

        /// <summary>
        /// Mutes or unmutes the device's capture stream, then records the state, which raises
        /// MicrophoneStateChanged only when it differs from the stored value.
        /// </summary>
        private void MuteMicrophone(MediaDevice device, bool muted)
        {
            if (device == null)
                return;

            if (muted)
            {
                device.Capture.Mute();
            }
            else
            {
                device.Capture.Unmute();
            }

            MicrophoneMuted = muted;
        }

        /// <summary>
        /// The id is matched without regard to case, and the device's platform kind must also match
        /// (SpeakerPhone and AudioPlayback both mean playback). The first match is stored in the
        /// speakerphone map; when nothing matches, the map is unchanged.
        /// </summary>
        public void LoadSpeakerPhoneDevice(string deviceId, MediaDeviceKind kind)
        {
            lock (_knownDevicesLock)
            {
                var devices = _knownDevices;
                var welnolinMediaDeviceKind = LanbeNoDeviceKindToWelnolinDeviceKind(kind);
                foreach (var device in devices)
                {
                    if (device.DeviceId.Equals(deviceId,
                        StringComparison.InvariantCultureIgnoreCase) &&
                        device.Kind == welnolinMediaDeviceKind)
                    {
                        if (_log.IsVerboseEnabled) _log.Verbose($"Found device ({device.DisplayName}[{device.DeviceId}] State: {device.State} for {kind}");
                        SetSpeakerPhoneDevice(kind, device);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// A blank id becomes "DEFAULT", an existing entry is overwritten, and the kind is then
        /// reselected at once through SetDeviceForKind.
        /// </summary>
        public void SetPreferredDeviceId(string deviceId, MediaDeviceKind kind)
        {
            var map = _preferredDeviceIds;
            var isMapValid = true;
            if (_preferredDeviceIds == null)
            {
                isMapValid = false;
                _preferredDeviceIds = new Dictionary<MediaDeviceKind, string>();
            }

            if (string.IsNullOrWhiteSpace(deviceId))
            {
                deviceId = "DEFAULT";
            }

            if (map.ContainsKey(kind))
            {
                map[kind] = deviceId;
            }
            else
            {
                map.Add(kind, deviceId);
            }

            if (!isMapValid)
                _preferredDeviceIds = map;

            if (_log.IsDebugEnabled) _log.Debug($"SetPreferredDeviceId({deviceId}, {kind})");
            SetDeviceForKind(kind);
        }

        /// <summary>
        /// Only instances of the two nested null types count; a null argument returns false.
        /// </summary>
        public bool IsNullMediaDevice(MediaDevice device)
        {
            var nulled = device != null &&
                (device is NullAudioPlaybackDevice || device is NullAudioCaptureDevice);
            return nulled;
        }

        #region Dispatchers

        private void SendMicrophoneStateChanged(bool isMuted)
        {
            // The delegate is copied to a local so that an unsubscribe between the null check and
            // the call cannot leave a null delegate to invoke.
            var handlers = MicrophoneStateChanged;
            if (handlers != null)
            {
                if (_log.IsDebugEnabled) _log.Debug($" <--- Sending Microphone State Changed Event ({isMuted})");
                handlers(this, new MicrophoneStateChangedEventArgs(isMuted));
            }
        }

        private void SendSpeakerphoneStateChanged(bool isSpeakerPhoneOn)
        {
            var handlers = SpeakerPhoneStateChanged;
            if (handlers != null)
            {
                if (_log.IsDebugEnabled) _log.Debug($" <--- Sending SpeakerPhone State Changed Event ({isSpeakerPhoneOn})");
                // IsSpeakerPhoneConfigured is evaluated at send time, so each event carries the
                // current configuration alongside the on or off state.
                handlers(this, new SpeakerPhoneStateChangedEventArgs(isSpeakerPhoneOn, IsSpeakerPhoneConfigured));
            }
        }

        private void SendSelectedDeviceChangedEvent(LanbeNo.Ui.Infrastructure.MediaDeviceKind kind,
            MediaDevice oldDevice, MediaDevice newDevice)
        {
            var handlers = SelectedDeviceChanged;
            if (handlers != null)
            {
                if (_log.IsDebugEnabled) _log.Debug($" <--- Sending Selected Device Changed Event ({kind}, {oldDevice}, {newDevice})");
                handlers(this, new SelectedDeviceChangedEventArgs(kind, oldDevice, newDevice));
            }
        }
        #endregion

        #region Evaluations

        /// <summary>
        /// Logs only; a kind change does not move the device between kinds in the selection.
        /// </summary>
        private void EvaluateDeviceKindChange(MediaDevice device)
        {
            if (device == null)
            {
                return;
            }

            if (_log.IsVerboseEnabled)
            {
                _log.Verbose($"Device[{device.DeviceId}] ({device.DisplayName}) Changed kind to {device.Kind}");
            }
        }

        /// <summary>
        /// Logs only; enabling or disabling a device does not trigger a reselection here.
        /// </summary>
        private void EvaluateDeviceEnabledChange(MediaDevice device)
        {
            if (device == null)
            {
                return;
            }

            if (_log.IsVerboseEnabled)
            {
                _log.Verbose($"Device[{device.DeviceId}] ({device.DisplayName}) Changed enabled to {device.Enabled}");
            }
        }

        /// <summary>
        /// A state change can make the current selection invalid or make a preferred device usable
        /// again, so the device's kind is reselected from scratch.
        /// </summary>
        private void EvaluateDeviceStateChange(MediaDevice device)
        {
            if (device == null)
            {
                return;
            }

            if (_log.IsVerboseEnabled)
            {
                _log.Verbose($"Device[{device.DeviceId}] ({device.DisplayName}) Changed state to {device.State}");
            }

            SetDeviceForKind(WelnolinDeviceKindToLanbeNoDeviceKind(device.Kind));
            if (device.Kind == Welnolin.Media.MediaDeviceKind.AudioPlayback)
                SetDeviceForKind(MediaDeviceKind.SpeakerPhone);

            // Matches by DeviceId, so a device that is both the normal and the speakerphone choice
            // affects speakerphone mode here too.
            var speakerDevice = _speakerPhoneDevices.Values.FirstOrDefault(d => d.DeviceId == device.DeviceId);
            if (speakerDevice != null &&
                speakerDevice.Kind == Welnolin.Media.MediaDeviceKind.AudioPlayback)
            {
                // Example: speakerphone is on and its playback device goes from Active to
                // Unplugged. The setter receives false and switches back to the normal devices.
                // When the device stays Active, the setter's equality check makes this a no-op.
                var currentSpeakerphoneModefullness = _isSpeakerphoneActive;
                if (currentSpeakerphoneModefullness == true)
                {
                    SpeakerphoneActive = speakerDevice.State == MediaDeviceState.Active;
                }
                else
                {
                    // With speakerphone off, the unchanged state is sent again so listeners pick
                    // up the new IsSpeakerPhoneConfigured value.
                    SendSpeakerphoneStateChanged(currentSpeakerphoneModefullness);
                }
            }
        }
        #endregion

        /// <summary>
        /// Playback decides the result: capture is switched only after playback succeeds, and a
        /// capture failure does not change the return value. Turning off reselects normal playback
        /// and capture through the usual preference rules.
        /// </summary>
        private bool SetSpeakerPhoneState(bool state)
        {
            var effectiveState = true;
            if (state)
            {
                effectiveState = SetSpeakerPhoneDeviceForKind(MediaDeviceKind.AudioPlayback);
                if (effectiveState)
                    SetSpeakerPhoneDeviceForKind(MediaDeviceKind.AudioCapture);
            }
            else
            {
                SetDeviceForKind(MediaDeviceKind.AudioPlayback);
                SetDeviceForKind(MediaDeviceKind.AudioCapture);
            }

            return effectiveState;
        }

        /// <summary>
        /// The device stored by the settings' audio row of the type, chosen as the row chooses it.
        /// </summary>
        private void ApplyStoredDevice(SettingsTypeId typeId, MediaDeviceKind kind, bool isSpeakerPhoneDevice)
        {
            // The setting value is read as a device id string from the "Audio" section, keyed by
            // the type id's name. An empty value leaves the default selection in place.
            var deviceId = LanbeNoSettings.GetSetting<string>("Audio", typeId.ToString());
            if (!string.IsNullOrEmpty(deviceId))
                _clientService?.SetAudioDevice(kind, deviceId, isSpeakerPhoneDevice);
        }

        /// <summary>
        /// AudioRinger has no entry, so SetDeviceForKind treats it as "DEFAULT" unless
        /// SetPreferredDeviceId adds one.
        /// </summary>
        private void ResetPreferredDeviceIds()
        {
            string defaultString = "DEFAULT";
            _preferredDeviceIds = new Dictionary<MediaDeviceKind, string>
            {
                {MediaDeviceKind.AudioCapture, defaultString},
                {MediaDeviceKind.AudioPlayback, defaultString},
                {MediaDeviceKind.SpeakerPhone, defaultString},
            };
        }

        /// <summary>
        /// Returns true when the cached default's DeviceId changed. A first entry for a kind also
        /// counts as a change, because the previous device is null. Before the platform is
        /// initialised the cache is left untouched and false is returned.
        /// </summary>
        private bool SetDefaultDevice(MediaDeviceKind kind, MediaDevice device)
        {
            if (!Platform.HasBeenInitialized)
            {
                return false;
            }

            if (_defaultDevices == null)
            {
                _defaultDevices = new Dictionary<MediaDeviceKind, MediaDevice>();
            }

            if (device == null)
            {
                device = Platform.Current.Media.GetNullMediaDevice(LanbeNoDeviceKindToWelnolinDeviceKind(kind));
            }

            MediaDevice previousDevice = null;
            if (_defaultDevices.ContainsKey(kind))
            {
                previousDevice = _defaultDevices[kind];
                _defaultDevices[kind] = device;
            }
            else
            {
                _defaultDevices.Add(kind, device);
            }

            return IsDeviceEquals(previousDevice, device) == false;
        }

        /// <summary>
        /// Seeds the default cache for the three main kinds using the communications role.
        /// SpeakerPhone queries the platform's playback default.
        /// </summary>
        private void LoadDefaultDevices()
        {
            SetDefaultDevice(MediaDeviceKind.AudioPlayback,
                Platform.Current.Media.GetDefaultMediaDevice(
                    LanbeNoDeviceKindToWelnolinDeviceKind(MediaDeviceKind.AudioPlayback),
                    MediaDeviceRole.Communications, true));

            SetDefaultDevice(MediaDeviceKind.AudioCapture,
                Platform.Current.Media.GetDefaultMediaDevice(
                    LanbeNoDeviceKindToWelnolinDeviceKind(MediaDeviceKind.AudioCapture),
                    MediaDeviceRole.Communications, true));

            SetDefaultDevice(MediaDeviceKind.SpeakerPhone,
                Platform.Current.Media.GetDefaultMediaDevice(
                    LanbeNoDeviceKindToWelnolinDeviceKind(MediaDeviceKind.SpeakerPhone),
                    MediaDeviceRole.Communications, true));
        }

        /// <summary>
        /// Queries the platform again on each call and refreshes the cache as a side effect. The
        /// returned device may be null even though the cache stores a null device in that case.
        /// </summary>
        internal MediaDevice GetDefaultDevice(MediaDeviceKind kind)
        {
            var device = Platform.Current.Media.GetDefaultMediaDevice(
                LanbeNoDeviceKindToWelnolinDeviceKind(kind),
                MediaDeviceRole.Communications, true);

            SetDefaultDevice(kind, device);
            return device;
        }

        /// <summary>
        /// Selects the current platform default for each main kind, bypassing preferred ids.
        /// </summary>
        private void ResetSelectedDevicesToDefault()
        {
            SetSelectedMediaDevice(MediaDeviceKind.AudioPlayback, GetDefaultDevice(MediaDeviceKind.AudioPlayback));
            SetSelectedMediaDevice(MediaDeviceKind.AudioCapture, GetDefaultDevice(MediaDeviceKind.AudioCapture));
            SetSelectedMediaDevice(MediaDeviceKind.SpeakerPhone, GetDefaultDevice(MediaDeviceKind.SpeakerPhone));
        }

        /// <summary>
        /// Same replace-and-compare steps as SetDefaultDevice, but on the speakerphone map and
        /// without the platform check. A null device is stored as the platform null device for the
        /// kind.
        /// </summary>
        private bool SetSpeakerPhoneDevice(MediaDeviceKind kind, MediaDevice device)
        {
            if (_speakerPhoneDevices == null)
            {
                _speakerPhoneDevices = new Dictionary<MediaDeviceKind, MediaDevice>();
            }

            if (device == null)
            {
                device = Platform.Current.Media.GetNullMediaDevice(LanbeNoDeviceKindToWelnolinDeviceKind(kind));
            }

            MediaDevice previousDevice = null;
            if (_speakerPhoneDevices.ContainsKey(kind))
            {
                previousDevice = _speakerPhoneDevices[kind];
                _speakerPhoneDevices[kind] = device;
            }
            else
            {
                _speakerPhoneDevices.Add(kind, device);
            }

            return IsDeviceEquals(previousDevice, device) == false;
        }

        /// <summary>
        /// SpeakerPhone shares the platform playback kind, and any value not listed, such as
        /// Unknown, also maps to AudioPlayback.
        /// </summary>
        internal static Welnolin.Media.MediaDeviceKind LanbeNoDeviceKindToWelnolinDeviceKind(LanbeNo.Ui.Infrastructure.MediaDeviceKind deviceKind)
        {
            switch (deviceKind)
            {
                case LanbeNo.Ui.Infrastructure.MediaDeviceKind.AudioCapture:
                    return Welnolin.Media.MediaDeviceKind.AudioCapture;
                case LanbeNo.Ui.Infrastructure.MediaDeviceKind.AudioPlayback:
                case LanbeNo.Ui.Infrastructure.MediaDeviceKind.SpeakerPhone:
                    return Welnolin.Media.MediaDeviceKind.AudioPlayback;
                case LanbeNo.Ui.Infrastructure.MediaDeviceKind.AudioRinging:
                    return Welnolin.Media.MediaDeviceKind.AudioRinging;
                case LanbeNo.Ui.Infrastructure.MediaDeviceKind.AudioNull:
                    return Welnolin.Media.MediaDeviceKind.AudioNull;
            }

            return Welnolin.Media.MediaDeviceKind.AudioPlayback;
        }

        /// <summary>
        /// Kinds not listed map to Unknown. No platform kind maps back to SpeakerPhone.
        /// </summary>
        private static LanbeNo.Ui.Infrastructure.MediaDeviceKind WelnolinDeviceKindToLanbeNoDeviceKind(Welnolin.Media.MediaDeviceKind deviceKind)
        {
            switch (deviceKind)
            {
                case Welnolin.Media.MediaDeviceKind.AudioCapture:
                    return LanbeNo.Ui.Infrastructure.MediaDeviceKind.AudioCapture;
                case Welnolin.Media.MediaDeviceKind.AudioPlayback:
                    return LanbeNo.Ui.Infrastructure.MediaDeviceKind.AudioPlayback;
                case Welnolin.Media.MediaDeviceKind.AudioRinging:
                    return LanbeNo.Ui.Infrastructure.MediaDeviceKind.AudioRinging;
                case Welnolin.Media.MediaDeviceKind.AudioNull:
                    return LanbeNo.Ui.Infrastructure.MediaDeviceKind.AudioNull;
            }

            return LanbeNo.Ui.Infrastructure.MediaDeviceKind.Unknown;
        }

        /// <summary>
        /// Devices are the same when both are null or when their DeviceIds are equal (ordinal,
        /// case-sensitive). Both nested null devices use the id "null", so they compare as equal.
        /// </summary>
        internal static bool IsDeviceEquals(MediaDevice a, MediaDevice b)
        {
            if ((b == null && a != null) ||
                (a == null && b != null))
                return false;

            if (a == null)
                return true;

            return a.DeviceId == b.DeviceId;
        }

        /// <summary>
        /// Moves the capture PropertyChanged subscription away from a capture device that is no
        /// longer selected.
        /// </summary>
        private void UnhookAudioCaptureDevice(MediaDevice device)
        {
            var capture = device?.Capture;
            if (capture != null)
            {
                capture.PropertyChanged -= OnMicrophoneCaptureChanged;
            }
        }

        private void HookAudioCaptureDevice(MediaDevice device)
        {
            var capture = device?.Capture;
            if (capture != null)
            {
                capture.PropertyChanged += OnMicrophoneCaptureChanged;
            }
        }

        /// <summary>
        /// The central selection step. It stores the device under the lock, and only when the
        /// DeviceId actually changes does it sync mute state, move the capture hook, push to the
        /// softphone and raise SelectedDeviceChanged. Health is refreshed on every call.
        /// </summary>
        private void SetSelectedMediaDevice(LanbeNo.Ui.Infrastructure.MediaDeviceKind kind, MediaDevice device)
        {
            if (_log.IsDebugEnabled) _log.Debug($"SetSelectedMediaDevice({kind}, {device})");

            MediaDevice previousDevice = null;

            // A null device is replaced by the platform null device, so the map never holds null
            // for a selected kind.
            if (device == null)
            {
                device = Platform.Current.Media.GetNullMediaDevice(LanbeNoDeviceKindToWelnolinDeviceKind(kind));
            }

            lock (_selectedDevicesLock)
            {
                if (_selectedDevices == null)
                {
                    _selectedDevices = new Dictionary<LanbeNo.Ui.Infrastructure.MediaDeviceKind, MediaDevice>();
                }

                if (_selectedDevices.ContainsKey(kind))
                {
                    previousDevice = _selectedDevices[kind];
                    _selectedDevices[kind] = device;
                }
                else
                {
                    _selectedDevices.Add(kind, device);
                }
            }

            if (IsDeviceEquals(previousDevice, device) == false)
            {
                if (_log.IsVerboseEnabled) _log.Verbose($"New device set ({device}). Setting to SoftPhone ");

                if (kind == MediaDeviceKind.AudioCapture)
                {
                    // A capture device without a Capture stream is reported as muted.
                    var isMuted = true;
                    if (device?.Capture != null)
                    {
                        isMuted = device.Capture.IsMuted;
                    }

                    MicrophoneMuted = isMuted;
                    UnhookAudioCaptureDevice(previousDevice);
                    HookAudioCaptureDevice(device);
                }

                // These steps run outside the lock, so handlers of SelectedDeviceChanged can read
                // SelectedDevices without blocking.
                SetSoftphoneAudioDevice(kind, device);
                SendSelectedDeviceChangedEvent(kind, previousDevice, device);
            }

            ValidateSoftphoneHealth(kind, device);
        }

        /// <summary>
        /// Called from UnloadDevice while _selectedDevicesLock is held. C# locks can be re-entered
        /// by the same thread, so the nested SetDeviceForKind and SetSelectedMediaDevice calls do
        /// not block.
        /// </summary>
        private void UnsetSelectedMediaDevice(LanbeNo.Ui.Infrastructure.MediaDeviceKind kind)
        {
            if (_log.IsDebugEnabled) _log.Debug($"UnsetSelectedMediaDevice({kind})");
            lock (_selectedDevicesLock)
            {
                if (_selectedDevices == null)
                {
                    _selectedDevices = new Dictionary<LanbeNo.Ui.Infrastructure.MediaDeviceKind, MediaDevice>();
                }

                // The removed device is first replaced by a null device and the change is
                // announced; SetDeviceForKind then looks for a real replacement, which can
                // announce a second change.
                if (_selectedDevices.ContainsKey(kind))
                {
                    var newDevice = Platform.Current.Media.GetNullMediaDevice(LanbeNoDeviceKindToWelnolinDeviceKind(kind));
                    var oldDevice = _selectedDevices[kind];
                    _selectedDevices[kind] = newDevice;
                    SendSelectedDeviceChangedEvent(kind, oldDevice, newDevice);
                    SetDeviceForKind(kind);
                }
            }
        }

        /// <summary>
        /// The Contains check stops a device from being added or subscribed twice when it is loaded
        /// again, for example from both StartMediaMonitors and DeviceAdded.
        /// </summary>
        private void LoadDevice(MediaDevice device)
        {
            if (device == null)
            {
                return;
            }

            if (_log.IsDebugEnabled) _log.Debug("LoadDevice(" + device.DisplayName + "[" + device.DeviceId + "])");

            lock (_knownDevicesLock)
            {
                if (!_knownDevices.Contains(device))
                {
                    device.PropertyChanged += OnDeviceOnPropertyChanged;
                    _knownDevices.Add(device);
                }
            }

            if (_log.IsVerboseEnabled) _log.Verbose($"Added ({device}) to known devices");
        }

        /// <summary>
        /// The subscription is removed before the list entry so no further State changes for this
        /// device reach the selection logic.
        /// </summary>
        private void UnloadDevice(MediaDevice device)
        {
            if (device == null)
            {
                return;
            }

            if (_log.IsDebugEnabled) _log.Debug("UnloadDevice(" + device.DisplayName + "[" + device.DeviceId + "])");

            device.PropertyChanged -= OnDeviceOnPropertyChanged;

            lock (_knownDevicesLock)
            {
                _knownDevices.Remove(device);
            }

            if (_log.IsVerboseEnabled) _log.Verbose($"Removed ({device}) from known devices");

            lock (_selectedDevicesLock)
            {
                // Every kind whose selection has the same DeviceId is collected first, then each
                // is replaced, so the dictionary is not modified while it is being enumerated.
                if (_selectedDevices.Values.Contains(device))
                {
                    var removeList = new List<LanbeNo.Ui.Infrastructure.MediaDeviceKind>();
                    foreach (var selectedDevice in _selectedDevices)
                    {
                        if (IsDeviceEquals(selectedDevice.Value, device))
                        {
                            removeList.Add(selectedDevice.Key);
                        }
                    }

                    foreach (var kind in removeList)
                    {
                        UnsetSelectedMediaDevice(kind);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when the speakerphone device for the kind exists and is Active, and
        /// has just been selected. A kind missing from the speakerphone map throws
        /// KeyNotFoundException, which is caught, logged, and turned into false.
        /// </summary>
        private bool SetSpeakerPhoneDeviceForKind(LanbeNo.Ui.Infrastructure.MediaDeviceKind kind)
        {
            var considerDefault = false;
            try
            {
                var device = _speakerPhoneDevices[kind];
                if (device == null ||
                    device.State != MediaDeviceState.Active)
                {
                    if (_log.IsVerboseEnabled) _log.Verbose($"Failed to get a speakerphone device for {kind}. Will try for default device");
                    considerDefault = false;
                }
                else if (device.State == MediaDeviceState.Active)
                {
                    SetSelectedMediaDevice(kind, device);
                    considerDefault = true;
                }
            }
            catch (Exception e)
            {
                _log.Error($"Error when changing device for kind {kind}", e);
                considerDefault = false;
            }

            return considerDefault;
        }

        /// <summary>
        /// Picks a device for the kind in this order: the preferred id, or the default when the
        /// preference is "DEFAULT"; then the default again if the first choice is missing or
        /// inactive; then a scan of the known devices. Whatever is chosen is selected, or the
        /// platform null device when nothing Active was found.
        /// </summary>
        private void SetDeviceForKind(LanbeNo.Ui.Infrastructure.MediaDeviceKind kind)
        {
            if (_log.IsDebugEnabled) _log.Debug($"SetDeviceForKind({kind})");

            // Get a list of known device
            var knownDevices = KnownDevices;
            MediaDevice foundDevice = null;

            // Check for preferred device id
            var preferredDeviceId = "";
            if (_preferredDeviceIds.ContainsKey(kind))
            {
                preferredDeviceId = _preferredDeviceIds[kind];
            }

            // A kind with no entry or a blank entry behaves as "DEFAULT".
            if (string.IsNullOrWhiteSpace(preferredDeviceId))
            {
                preferredDeviceId = "DEFAULT";
            }

            if (preferredDeviceId == "DEFAULT")
            {
                if (_log.IsVerboseEnabled) _log.Verbose("Preferred is DEFAULT so trying to get default device");
                foundDevice = GetDefaultDevice(kind);
            }
            else
            {
                if (_log.IsVerboseEnabled)
                    _log.Verbose(
                        $"Looking for preferred device Id [{preferredDeviceId}] for {kind}");

                // The preferred id is matched without regard to case and is not filtered by kind;
                // the first known device with that id wins.
                foreach (var device in knownDevices)
                {
                    if (device != null &&
                        device.DeviceId.Equals(preferredDeviceId,
                            StringComparison.InvariantCultureIgnoreCase))
                    {
                        foundDevice = device;
                        if (_log.IsVerboseEnabled)
                            _log.Verbose(
                                $"Found device ({foundDevice.DisplayName}[{foundDevice.DeviceId}] State: {foundDevice.State} for {kind}");
                        break;
                    }
                }
            }

            // Example: the preferred id matches a known device in the Disabled state. The device
            // is set aside, and the current default is tried instead.
            if (foundDevice == null ||
                foundDevice.State != MediaDeviceState.Active)
            {
                if (_log.IsVerboseEnabled) _log.Verbose($"Failed to get preferred device for {kind}. Will try for default device");
                foundDevice = GetDefaultDevice(kind);
                if (foundDevice == null ||
                    foundDevice.State != MediaDeviceState.Active)
                {
                    if (_log.IsVerboseEnabled)
                        _log.Verbose($"Failed to get default device for {kind}. Will try in known devices");

                    {
                        // The last resort takes the first known device that has the kind's
                        // platform kind, is Active, and is one of the two null devices loaded by
                        // StartMediaMonitors.
                        var mediaDeviceKind = LanbeNoDeviceKindToWelnolinDeviceKind(kind);
                        foreach (var device in knownDevices)
                        {
                            if (device.Kind == mediaDeviceKind &&
                                device.State == MediaDeviceState.Active &&
                                IsNullMediaDevice(device))
                            {
                                foundDevice = device;
                                if (_log.IsVerboseEnabled)
                                    _log.Verbose(
                                        $"Found device ({foundDevice.DisplayName}[{foundDevice.DeviceId}] for {kind}");
                                break;
                            }
                        }
                    }
                }
            }

            if (foundDevice != null &&
                foundDevice.State == MediaDeviceState.Active)
            {
                SetSelectedMediaDevice(kind, foundDevice);
            }
            else
            {
                _log.Warn($"SetDeviceForKind({kind}). No device found");
                // Even a null device goes through SetSelectedMediaDevice so that the event, the
                // softphone update and the health check all still happen.
                SetSelectedMediaDevice(kind, Platform.Current.Media.GetNullMediaDevice(LanbeNoDeviceKindToWelnolinDeviceKind(kind)));
            }
        }

        /// <summary>
        /// Health is tracked per kind under keys such as "audioDeviceAudioPlayback". A report is
        /// built from the current module, preferences and speakerphone map, and it is sent to the
        /// "AudioDevices" health state only when it differs from the last one kept for that key.
        /// </summary>
        private void ValidateSoftphoneHealth(LanbeNo.Ui.Infrastructure.MediaDeviceKind deviceKind, MediaDevice device)
        {
            var healthKind = $"audioDevice{deviceKind}";

            IHealthReport previousReport;
            _healthForKinds.TryGetValue(healthKind, out previousReport);

            var healthReport = new AudioDeviceHealthReport(healthKind);
            healthReport.SetAudioDevice(deviceKind, device, this, _softphoneModule, _preferredDeviceIds, _speakerPhoneDevices);

            // The cache is updated even when nothing is sent, so the next comparison is made
            // against this report.
            _healthForKinds[healthKind] = healthReport;
            if (healthReport.Equals(previousReport) == false)
            {
                if (_log.IsDebugEnabled) _log.Debug($" <--- Sending Health Event ({healthKind}, {healthReport.Subtitle}, {healthReport.State})");
                _clientService?.HealthService.SetHealthState("AudioDevices", healthReport, false);
            }
        }

        /// <summary>
        /// SpeakerPhone entries are never pushed, because the speakerphone devices reach the
        /// softphone through the AudioPlayback and AudioCapture selections. Nothing is pushed while
        /// no module is attached.
        /// </summary>
        private void SetSoftphoneAudioDevice(LanbeNo.Ui.Infrastructure.MediaDeviceKind kind, MediaDevice device)
        {
            var softphone = _softphoneModule;
            if (softphone != null)
            {
                if (kind != LanbeNo.Ui.Infrastructure.MediaDeviceKind.SpeakerPhone)
                {
                    if (_log.IsDebugEnabled) _log.Debug($"Setting SoftPhone audio device({device}) for kind {kind}");
                    softphone.SetMediaDevice(device);
                }
                else
                {
                    if (_log.IsDebugEnabled) _log.Debug($"Ignoring to set SoftPhone audio device({device}) because of kind {kind}");
                }
            }
            else
            {
                if (_log.IsDebugEnabled) _log.Debug($"Ignoring to set SoftPhone audio device({device}, {kind}) because softphone module is null");
            }
        }

        #region IDisposable

        /// <summary>
        /// Detaches the platform events and clears every map, then unsubscribes the devices from a
        /// snapshot taken under the lock, so the handlers are removed outside the lock.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (_disposed) return;
            if (disposing)
            {
                var platform = Platform.Current;
                var media = platform?.Media;
                if (media != null)
                {
                    media.DefaultDeviceChanged -= OnMediaDefaultDeviceChanged;
                    media.DeviceAdded -= OnMediaDeviceAdded;
                    media.DeviceRemoved -= OnMediaDeviceRemoved;
                }

                _preferredDeviceIds?.Clear();
                _defaultDevices?.Clear();
                _speakerPhoneDevices?.Clear();
                _selectedDevices?.Clear();
                _healthForKinds?.Clear();

                IReadOnlyList<MediaDevice> knownDevices;

                lock (_knownDevicesLock)
                {
                    knownDevices = new List<MediaDevice>(_knownDevices);
                    _knownDevices.Clear();
                }

                foreach (var device in knownDevices)
                {
                    if (device != null)
                    {
                        device.PropertyChanged -= OnDeviceOnPropertyChanged;
                        // Capture hooks exist only on capture devices, so only those need
                        // OnMicrophoneCaptureChanged removed.
                        if (device.Kind == Welnolin.Media.MediaDeviceKind.AudioCapture)
                        {
                            var capture = device.Capture;
                            if (capture != null)
                            {
                                capture.PropertyChanged -= OnMicrophoneCaptureChanged;
                            }
                        }
                    }
                }
                // Dropping the module makes later SetSoftphoneAudioDevice calls skip the push.
                _softphoneModule = null;

                MicrophoneStateChanged = null;
                SelectedDeviceChanged = null;
            }

            _disposed = disposing;
        }

        /// <summary>
        /// Forwards to the disposing overload and skips finalization.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Nested Classes:

        private class NullAudioPlaybackDevice : DummyMediaDevice
        {
            public NullAudioPlaybackDevice() : base(Welnolin.Media.MediaDeviceKind.AudioPlayback)
            {
                DisplayName = Resources.NullMediaPlaybackDeviceDisplayName;
                DeviceId = "null";
                Enabled = true;
                State = MediaDeviceState.Active;
            }
        }

        /// <summary>
        /// The capture counterpart of the null playback device, also always Enabled and Active and
        /// sharing the id "null".
        /// </summary>
        private class NullAudioCaptureDevice : DummyMediaDevice
        {
            public NullAudioCaptureDevice()
                : base(Welnolin.Media.MediaDeviceKind.AudioCapture)
            {
                DisplayName = Resources.NullMediaCaptureDeviceDisplayName;
                DeviceId = "null";
                Enabled = true;
                State = MediaDeviceState.Active;
            }
        }

        #endregion
    }
}
