/*
 * Base for capture-only devices; Playback is sealed to throw NotSupportedException, so derived
 * devices cannot supply a playback stream.
 */
using Welnolin.Media;
using Welnolin.Runtime;
using System;

#pragma warning disable 1591
namespace Welnolin.Runtime.Platform.Common._Media
{
  abstract class _MediaCaptureDevice : _MediaDevice
  {
    public sealed override MediaDevicePlaybackStream Playback
      { get { throw new NotSupportedException(); } }

    //--------------------------------------------------------------------------
    protected _MediaCaptureDevice(RuntimeObjectArgs args) :
      base(args)
    {
    }
  }
}
