/*
 * Audio playback devices share the playback base class and always report the AudioPlayback kind,
 * which subclasses cannot change.
 */
using Welnolin;
using Welnolin.Media;
using dt = Welnolin;

namespace Welnolin.Runtime.Platform.Common._Media
{
	internal abstract class _AudioPlaybackDevice : _MediaPlaybackDevice
	{
		protected _AudioPlaybackDevice(RuntimeObjectArgs args) : base(args)
		{
		}

		public sealed override MediaDeviceKind Kind
		{
			get
			{
				return MediaDeviceKind.AudioPlayback;
			}
		}
	}
}
