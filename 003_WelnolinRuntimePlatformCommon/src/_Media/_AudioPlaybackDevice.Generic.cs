/*
 * Ties an audio playback device to one typed playback stream that it owns. The device exposes the
 * stream as Playback, starts and stops it when the device is activated and deactivated, and
 * disposes it along with the device.
 */
using Welnolin.Media;

#pragma warning disable 1591

namespace Welnolin.Runtime.Platform.Common._Media
{
  abstract class _AudioPlaybackDevice<T> :
    _AudioPlaybackDevice
    where T : _AudioPlaybackStream
  {
    protected readonly T p_PlaybackStream;

    public sealed override MediaDevicePlaybackStream Playback 
      { get { return p_PlaybackStream; } }

    //--------------------------------------------------------------------------
    protected _AudioPlaybackDevice(RuntimeObjectArgs args, T stream) :
      base(args)
    {
      p_PlaybackStream = stream;
    }

    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing);
      if (disposing)
        p_PlaybackStream.Dispose();
    }

    protected override void StartStream() 
    {
      // The stream's Start logs and swallows its own failures, so StreamStarted still runs and
      // resets the wait handle even if starting failed.
      p_PlaybackStream.Start();
      StreamStarted();
    }

    protected override void StopStream()
    {
      p_PlaybackStream.Stop();
      StreamStopped();
    }
  }
}
