/*
 * Audio capture devices always report the AudioCapture kind, and the generic form owns one capture
 * stream that it exposes, starts, stops and disposes.
 */
using Welnolin;
using Welnolin.Media;
using dt = Welnolin;

namespace Welnolin.Runtime.Platform.Common._Media
{
	internal abstract class _AudioCaptureDevice : _MediaCaptureDevice
	{
		protected _AudioCaptureDevice(RuntimeObjectArgs args) : base(args)
		{
		}
		public override MediaDeviceKind Kind
		{
			get
			{
				return MediaDeviceKind.AudioCapture;
			}
		}
	}
	internal abstract class _AudioCaptureDevice<T> : _AudioCaptureDevice where T : _AudioCaptureStream
	{
		protected readonly T p_CaptureStream;
		protected _AudioCaptureDevice(RuntimeObjectArgs args, T stream) : base(args)
		{
			p_CaptureStream = stream;
		}
		public sealed override MediaCaptureStream Capture
		{
			get
			{
				return p_CaptureStream;
			}
		}
		/// <summary>
		/// The stream is disposed only on an explicit dispose, before the base class does its own
		/// cleanup.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
				p_CaptureStream.Dispose();

			base.Dispose(disposing);
		}
		/// <summary>
		/// The stream is started before StreamStarted is signalled, so listeners see it already
		/// running.
		/// </summary>
		protected override void StartStream()
		{
			p_CaptureStream.Start();
			StreamStarted();
		}
		protected override void StopStream()
		{
			p_CaptureStream.Stop();
			StreamStopped();
		}
	}
}
