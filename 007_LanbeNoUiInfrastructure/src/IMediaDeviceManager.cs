/*
 * Declares the media device manager that the headset integration context exposes. It lists known
 * devices, tracks a selected device per MediaDeviceKind, controls microphone mute and the
 * speakerphone, starts and stops media monitors, and reports changes through four events. It also
 * tells whether a file or URI holds supported media and names the current media transport.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Welnolin.Media;
using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui.Infrastructure
{
    public interface IMediaDeviceManager : IDisposable
    {
        event EventHandler<SpeakerPhoneStateChangedEventArgs> SpeakerPhoneStateChanged;
        event EventHandler<MicrophoneStateChangedEventArgs> MicrophoneStateChanged;
        event EventHandler<SelectedDeviceChangedEventArgs> SelectedDeviceChanged;
        event EventHandler<MediaTransportChangedEventArgs> MediaTransportChanged;

        IReadOnlyList<MediaDevice> KnownDevices { get; }

        /// <summary>
        /// Keyed by kind, so this dictionary can hold at most one selected device for each
        /// MediaDeviceKind.
        /// </summary>
        IReadOnlyDictionary<MediaDeviceKind, MediaDevice> SelectedDevices { get; }

        bool MicrophoneMuted { get; }

        bool SpeakerphoneActive { get; set; }

        bool IsSpeakerPhoneConfigured { get; }

        bool IsNullMediaDevice(MediaDevice device);

        MediaDevice GetSelectedDeviceForKind(MediaDeviceKind kind);

        void StartMediaMonitors();

        void StopMediaMonitors();

        void MuteMicrophone(bool muted);

        void ToggleSpeakerphone();

        void DeactivateSpeakerPhone();

        void SetPreferredDeviceId(string deviceId, MediaDeviceKind kind);

        void LoadSpeakerPhoneDevice(string deviceId, MediaDeviceKind kind);

        string MediaTransportName { get; }

        bool IsSupportedMedia(FileInfo file);

        /// <summary>
        /// Checks whether the specified media can be handled or not.
        /// </summary>
        /// <param name="mediaUri"></param>
        /// <returns>Returns True if the media can be handled, otherwise false.</returns>
        bool IsSupportedMedia(Uri mediaUri);

        void StopSoftphone();
    }
}
