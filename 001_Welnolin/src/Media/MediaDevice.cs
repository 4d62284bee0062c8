/*
 * One media device: its identity, kind and state, its Capture and Playback streams, a read-only
 * property store and statistics snapshots.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

using Welnolin.Collections.Specialized;

namespace Welnolin.Media
{
    public interface MediaDevice : INotifyPropertyChanged
    {
        /// <summary>
        /// When callerName is omitted, the calling member's name is filled in automatically; the
        /// returned IDisposable belongs to the caller.
        /// </summary>
        IDisposable Activate(object caller, [CallerMemberName] string callerName = null);

        MediaCaptureStream Capture { get; }
        string DeviceId { get; }
        string DisplayName { get; }
        bool Enabled { get; }
        MediaDeviceKind Kind { get; }
        MediaDevicePlaybackStream Playback { get; }
        ReadOnlyPropertyStore PropertyStore { get; }
        MediaDeviceState State { get; }
        string StateReason { get; }
        Snapshot SnapshotStatistics();
    }
}
