using System;
using System.Collections.Generic;
using System.IO;
using CSCore.Codecs.WAV;
using CSCore.CoreAudioAPI;
using CSCore.SoundOut;
using Welnolin.Media;
using Welnolin.Runtime.Platform.ClassicWindowsDesktop._Media._CSCore;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Media
{
    /// <summary>
    /// Builds the audio devices once, when created: a WASAPI device per Core Audio endpoint that
    /// is active or unplugged, and a render device per waveOut device. Each API can be disabled,
    /// which hides its devices.
    /// </summary>
    internal sealed class _MediaManager : Common._Media._MediaManager
    {
        private const string WASAPI = "WASAPI";
        private const string WAVEOUT = "WaveOut";

        private readonly MMDeviceEnumerator m_Enumerator;
        /// <summary>
        /// Keys are API names matched case-insensitively, so DisableAPI("wasapi") works. Both lists
        /// exist from the start, so m_Devices[api] always finds one.
        /// </summary>
        private readonly Dictionary<string, List<MediaDevice>> m_Devices = new Dictionary<string, List<MediaDevice>>(StringComparer.OrdinalIgnoreCase)
        {
            { WASAPI, new List<MediaDevice>() },
            { WAVEOUT, new List<MediaDevice>() },
        };
        /// <summary>
        /// APIs start enabled. An API is disabled only while its name is in this set.
        /// </summary>
        private readonly HashSet<string> m_disabledAPIs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public _MediaManager(LogWriter log, _Args args)
            : base(new RuntimeObjectArgs(log, args.SynchronizationContext))
        {
            // Each API is enumerated in its own try, so a WASAPI failure still lets waveOut
            // devices be listed. m_Enumerator stays null if its constructor throws.
            try
            {
                m_Enumerator = new MMDeviceEnumerator();
                // Render endpoints are added before capture endpoints. AddDevice calls create at
                // once, so each lambda builds its own device.
                foreach (MMDevice device in m_Enumerator.EnumAudioEndpoints(DataFlow.Render, DeviceState.Active | DeviceState.UnPlugged))
                    AddDevice(WASAPI, device.DeviceID, () => new _CSCoreWasapiAudioRenderDevice(log[device.DeviceID], args, new _CSCoreMMDeviceWrapper(device)));
                foreach (MMDevice device in m_Enumerator.EnumAudioEndpoints(DataFlow.Capture, DeviceState.Active | DeviceState.UnPlugged))
                    AddDevice(WASAPI, device.DeviceID, () => new _CSCoreWasapiAudioCaptureDevice(log[device.DeviceID], args, new _CSCoreMMDeviceWrapper(device)));
            }
            catch (Exception ex)
            {
                log.Error("unable to enumerate WASAPI devices", ex);
            }

            try
            {
                foreach (WaveOutDevice device in WaveOutDevice.EnumerateDevices())
                    AddDevice(WAVEOUT, _CSCoreWaveOutAudioRenderDevice.GetId(device), () => new _CSCoreWaveOutAudioRenderDevice(log[_CSCoreWaveOutAudioRenderDevice.GetId(device)], args, device));
            }
            catch (Exception ex)
            {
                log.Error("unable to enumerate waveOut devices", ex);
            }
        }

        /// <summary>
        /// Devices are built only in the constructor. Disabling and enabling just hide or show
        /// them.
        /// </summary>
        public override void DisableAPI(string name) => SetAPIEnabled(name, false);

        public override void EnableAPI(string name) => SetAPIEnabled(name, true);

        /// <summary>
        /// WASAPI asks Core Audio for the default endpoint of the role, and, when allowed, of each
        /// lesser role down to Console; waveOut has no roles and gives its first device. Null when
        /// no enabled API has one.
        /// </summary>
        public override MediaDevice GetDefaultMediaDevice(MediaDeviceKind kind, MediaDeviceRole role = MediaDeviceRole.Multimedia, bool checkLesserRoles = true)
        {
            if (IsEnabled(WASAPI) && m_Enumerator != null)
            {
                var dataFlow = kind == MediaDeviceKind.AudioCapture ? DataFlow.Capture : DataFlow.Render;
                // Counts down through the role values. (Role)r assumes MediaDeviceRole uses Core
                // Audio's Role numbers, with Console lowest. Without checkLesserRoles, r becomes
                // -1 and only the given role is tried.
                for (var r = (int)role; r >= (int)MediaDeviceRole.Console; r = checkLesserRoles ? r - 1 : -1)
                {
                    try
                    {
                        using (var endpoint = m_Enumerator.GetDefaultAudioEndpoint(dataFlow, (Role)r))
                        {
                            // A default endpoint with no built device falls through to the next
                            // lesser role.
                            var device = GetMediaDevice(endpoint.DeviceID);
                            if (device != null)
                                return device;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A role may have no default endpoint, so this is logged at Info and the
                        // next role is tried.
                        p_Log.Info($"no default {dataFlow} endpoint for role {(Role)r}: {ex.Message}");
                    }
                }
            }

            // waveOut has only render devices here, so it is asked only for playback.
            if (IsEnabled(WAVEOUT) && kind == MediaDeviceKind.AudioPlayback)
            {
                var list = m_Devices[WAVEOUT];
                if (list.Count > 0)
                    return list[0];
            }

            return null;
        }

        public override MediaDevice GetMediaDevice(string deviceId)
        {
            // Searches only enabled APIs, with case-insensitive ids. The first match wins.
            foreach (var device in GetMediaDevices())
                if (string.Equals(device.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
                    return device;

            return null;
        }

        /// <summary>
        /// Rate, channels and length of a local sound file, read with the WAV reader; a file it
        /// can't read is NotSupported.
        /// </summary>
        public override Result<MediaSourceMetadata> GetMediaSourceMetadata(Uri uri)
        {
            try
            {
                using (var stream = File.OpenRead(uri.LocalPath))
                using (var reader = new WaveFileReader(stream))
                    return new Result<MediaSourceMetadata>(new MediaSourceMetadata(reader.WaveFormat.SampleRate, reader.WaveFormat.Channels,
                        TimeSpan.FromSeconds((double)reader.Length / reader.WaveFormat.BytesPerSecond)));
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing file or a URI with no local path, gives
                // NotSupported instead of throwing.
                p_Log.Info($"no metadata for {uri}: {ex.Message}");
                return new Result<MediaSourceMetadata>(ErrorCode.NotSupported, ex.Message);
            }
        }

        public override IReadOnlyList<MediaDevice> GetMediaDevices()
        {
            // A new list on each call, so callers may keep it while APIs change.
            var result = new List<MediaDevice>();
            foreach (var pair in m_Devices)
                if (IsEnabled(pair.Key))
                    result.AddRange(pair.Value);

            return result;
        }

        public override IReadOnlyList<MediaAPI> GetSupportedAPIs()
        {
            return new[]
            {
                new MediaAPI(WASAPI, "Windows Audio Session API", IsEnabled(WASAPI)),
                new MediaAPI(WAVEOUT, "Windows waveOut", IsEnabled(WAVEOUT)),
            };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Devices of disabled APIs are disposed too. The enumerator goes last.
                foreach (var list in m_Devices.Values)
                    SafeDispose(p_Log, list);

                m_Enumerator?.Dispose();
            }

            base.Dispose(disposing);
        }

        private void AddDevice(string api, string id, Func<MediaDevice> create)
        {
            try
            {
                // A device that fails is logged and skipped, and the others are still added.
                m_Devices[api].Add(create());
            }
            catch (Exception ex)
            {
                p_Log.Warn($"failed to create {api} device '{id}'", ex);
            }
        }

        private bool IsEnabled(string api) => !m_disabledAPIs.Contains(api);

        /// <summary>
        /// Changing an API announces its devices as added or removed.
        /// </summary>
        private void SetAPIEnabled(string name, bool enabled)
        {
            List<MediaDevice> devices;
            // Null or unknown names are logged and ignored.
            if (name == null || !m_Devices.TryGetValue(name, out devices))
            {
                p_Log.Warn("unknown media API: " + name);
                return;
            }

            // Add and Remove return false when nothing changes, so repeating a call raises no
            // events.
            if (!(enabled ? m_disabledAPIs.Remove(name) : m_disabledAPIs.Add(name)))
                return;

            p_Log.Info($"{name} enabled: {enabled}");
            // Events fire after the set has changed, so handlers see the new device list.
            foreach (var device in devices)
            {
                if (enabled)
                    InvokeDeviceAdded(device);
                else
                    InvokeDeviceRemoved(device);
            }
        }
    }
}
