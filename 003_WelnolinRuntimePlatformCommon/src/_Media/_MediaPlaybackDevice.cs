/*
 * Base for playback-only devices; reading Capture throws NotSupportedException unless a derived
 * type overrides it.
 */
using Welnolin.Media;
using System;

#pragma warning disable 1591

namespace Welnolin.Runtime.Platform.Common._Media
{
  abstract class _MediaPlaybackDevice : _MediaDevice
  {
    public override MediaCaptureStream Capture 
      { get { throw new NotSupportedException(); } }

    protected _MediaPlaybackDevice(RuntimeObjectArgs args) :
      base(args)
    {
    }
  }
}
