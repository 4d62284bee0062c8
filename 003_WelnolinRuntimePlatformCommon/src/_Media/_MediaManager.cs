/*
 * Base for platform media managers. Derived types enumerate devices and APIs, and this class
 * supplies a null device, a not-supported metadata result and the default-device, added and
 * removed events.
 */
using Welnolin.Media;
using Welnolin.Runtime;
using System;
using System.Collections.Generic;

#pragma warning disable 1591

namespace Welnolin.Runtime.Platform.Common._Media
{
  abstract class _MediaManager : 
    RuntimeObject,
    MediaManager
  {
    public abstract void DisableAPI(string name);

    public abstract void EnableAPI(string name);

    public abstract MediaDevice GetDefaultMediaDevice(
      MediaDeviceKind kind,
      MediaDeviceRole role = MediaDeviceRole.Multimedia,
      bool checkLesserRoles = true);

    public abstract MediaDevice GetMediaDevice(string deviceId);

    public abstract IReadOnlyList<MediaDevice> GetMediaDevices();

    public abstract IReadOnlyList<MediaAPI> GetSupportedAPIs();

    public virtual bool DeviceEventsEnabled
      { get { return false; } }

    public event EventHandler<DefaultMediaDeviceChangedEventArgs> DefaultDeviceChanged;

    public event Action<MediaDevice> DeviceAdded;

    public event Action<MediaDevice> DeviceRemoved;

    protected _MediaManager(RuntimeObjectArgs args) :
      base(args)
    {
    }

    public virtual Result<MediaSourceMetadata> GetMediaSourceMetadata(System.Uri uri)
    {
      // Returns an error result with ErrorCode.NotSupported instead of throwing, so callers check
      // the result.
      return new Result<MediaSourceMetadata>(ErrorCode.NotSupported, "not implemented by platform");
    }

    public MediaDevice GetNullMediaDevice(MediaDeviceKind kind)
    {
      return NullMediaDevice.Create(kind, p_SynchronizationContext);
    }

    protected void InvokeDefaultDeviceChanged(
      MediaDeviceKind kind,
      MediaDeviceRole role,
      MediaDevice device)
    {
      // The event's current delegate goes to the synchronization context's Post with this manager
      // as sender, so subscribers are read when the notification is posted, not when it runs.
      p_SynchronizationContext.Post(DefaultDeviceChanged, this,
        new DefaultMediaDeviceChangedEventArgs(kind, role, device));
    }

    protected void InvokeDeviceAdded(MediaDevice device)
    {
      p_SynchronizationContext.Post(DeviceAdded, this, device);
    }

    protected void InvokeDeviceRemoved(MediaDevice device)
    {
      p_SynchronizationContext.Post(DeviceRemoved, this, device);
    }
  }
}
