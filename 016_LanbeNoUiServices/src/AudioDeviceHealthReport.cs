/*
 * Builds the health entry for one audio device kind: a localized kind name as the title, plus a
 * subtitle and a status. SetAudioDevice tests its cases in a fixed order. A missing softphone for
 * capture wins first, then a blank device id, then the literal "null" id. Only after those is the
 * device compared with the preferred device or the speakerphone device.
 */
namespace LanbeNo.Ui.Services
{
    using System;
    using Welnolin.Media;
    using Welnolin.LanbeNo.Softphone;
    using LanbeNo.Ui.Infrastructure;
    using MediaDeviceKind = LanbeNo.Ui.Infrastructure.MediaDeviceKind;
    using LanbeNo.Ui.Infrastructure.Properties;

    public class AudioDeviceHealthReport : HealthReport
    {
        public AudioDeviceHealthReport(string id) : base(id)
        {
        }

        internal void SetAudioDevice(MediaDeviceKind deviceKind, MediaDevice device, MediaDeviceManager mediaDeviceManager, SPModule _softphoneModule, System.Collections.Generic.IDictionary<MediaDeviceKind, string> _preferredDeviceIds, System.Collections.Generic.IDictionary<MediaDeviceKind, MediaDevice> _speakerPhoneDevices)
        {
            // Ringer is the fallback name for any kind other than Capture or Playback.
            var deviceKindName = Resources.MediaDeviceKindAudioRinger;
            if (deviceKind == MediaDeviceKind.Capture)
            {
                deviceKindName = Resources.MediaDeviceKindAudioCapture;
            }
            else if (deviceKind == MediaDeviceKind.Playback)
            {
                deviceKindName = Resources.MediaDeviceKindAudioPlayback;
            }

            string subTitle;
            HealthStatus state;
            if (deviceKind == MediaDeviceKind.Capture && _softphoneModule is null)
            {
                subTitle = Resources.ErrorSoftPhoneNotEnabled;
                state = HealthStatus.Ok;
            }
            else if (string.IsNullOrWhiteSpace(device?.DeviceId))
            {
                // A null device and a blank device id both report Error, with the kind name filled
                // into the message.
                subTitle = string.Format(Resources.HealthAudioDevicesNullDevice, deviceKindName);
                state = HealthStatus.Error;
            }
            else if (device.DeviceId.Equals("null", StringComparison.InvariantCultureIgnoreCase))
            {
                // An id equal to the text "null", in any casing, is shown by its display name as
                // Disabled rather than as an error.
                subTitle = device.DisplayName;
                state = HealthStatus.Disabled;
            }
            else
            {
                var chosenDeviceId = _preferredDeviceIds[deviceKind];
                // DEFAULT is resolved to the current default device's id before comparing, so a
                // device with that id counts as chosen.
                if (chosenDeviceId == "DEFAULT")
                {
                    chosenDeviceId = mediaDeviceManager.GetDefaultDevice(deviceKind).DeviceId;
                }
                
                if (device.DeviceId.Equals(chosenDeviceId, StringComparison.InvariantCultureIgnoreCase))
                {
                    subTitle = device.DisplayName;
                    state = HealthStatus.Ok;
                }
                else if (_speakerPhoneDevices.TryGetValue(deviceKind, out var speakerPhoneDevice) && MediaDeviceManager.IsDeviceEquals(speakerPhoneDevice, device))
                {
                    // A device other than the chosen one still reports Ok when it equals this
                    // kind's stored speakerphone device.
                    subTitle = device.DisplayName;
                    state = HealthStatus.Ok;
                }
                else
                {
                    // Any remaining device differs from the chosen one and reports Disabled.
                    subTitle = string.Format(Resources.HealthAudioDevicesNotFoundDevice, deviceKindName);
                    state = HealthStatus.Disabled;
                }
            }

            State = state;
            Title = deviceKindName;
            Subtitle = subTitle;
        }
    }
}
