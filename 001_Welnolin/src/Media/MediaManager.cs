/*
 * Device registry: it lists and looks up devices, picks defaults by kind and role, raises add,
 * remove and default-change events, and toggles named media APIs.
 */
namespace Welnolin.Media
{
    using System;
    using System.Collections.Generic;

    public interface MediaManager
    {
        event EventHandler<DefaultMediaDeviceChangedEventArgs> DefaultDeviceChanged;
        event Action<MediaDevice> DeviceAdded;
        event Action<MediaDevice> DeviceRemoved;

        bool DeviceEventsEnabled { get; }

        /// <summary>
        /// APIs are addressed by string name; GetSupportedAPIs lists them.
        /// </summary>
        void DisableAPI(string name);
        void EnableAPI(string name);

        /// <summary>
        /// Defaults are role Communications and checkLesserRoles true.
        /// </summary>
        MediaDevice GetDefaultMediaDevice(MediaDeviceKind kind, MediaDeviceRole role = MediaDeviceRole.Communications, bool checkLesserRoles = true);
        MediaDevice GetNullMediaDevice(MediaDeviceKind kind);
        MediaDevice GetMediaDevice(string deviceId);
        IReadOnlyList<MediaDevice> GetMediaDevices();

        Result<MediaSourceMetadata> GetMediaSourceMetadata(Uri uri);

        IReadOnlyList<MediaAPI> GetSupportedAPIs();
    }
}
