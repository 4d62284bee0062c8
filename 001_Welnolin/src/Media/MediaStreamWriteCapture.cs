/*
 * Turns raw byte writes into frames and passes them to an inner stream that was set beforehand.
 * Its own MediaStream methods accept any frame and do nothing with it.
 */
using System;
using Welnolin.IO;

namespace Welnolin.Media
{
	internal sealed class MediaStreamWriteCapture: MediaStream
	{
		private MediaStream					m_InnerStream;

		public										MediaStreamWriteCapture()
		{
		}

		public void									SetStream(MediaStream stream)
		{
			Constraints.NotNull(stream, "stream");

			m_InnerStream							= stream;
		}

		/// <summary>
		/// SetStream must be called first. The frame wraps the caller's bytes in an ArraySegment,
		/// with the remaining constructor arguments as 0.
		/// </summary>
		public MediaFrameResult						Write(byte[] buffer, int offset, int count)
		{
			MediaFrame							frame = new MediaFrame(new ArraySegment<byte>(buffer, offset, count), 0, 0, 0);

			return m_InnerStream.Write(frame);
		}

		#region -- Interface: IDisposable --

		/// <summary>
		/// Disposes the inner stream only if one was set.
		/// </summary>
		void										IDisposable.Dispose()
		{
			m_InnerStream?.Dispose();
		}

		#endregion
		#region -- Interface: MediaStream --

		MediaFrameResult							MediaStream.Test(MediaFrame frame)
		{
			return MediaFrameResult.Success;
		}

		MediaFrameResult							MediaStream.Write(MediaFrame frame)
		{
			return MediaFrameResult.Success;
		}

		#endregion
	}
}
