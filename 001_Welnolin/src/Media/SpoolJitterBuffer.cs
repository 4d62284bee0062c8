/*
 * Passes the bytes of each written frame through a memory spool to readers. Frames are accepted
 * without inspection, and format updates leave the spool unchanged.
 */
using System;

namespace Welnolin.Media
{
	using IO;

	public sealed class SpoolJitterBuffer : MediaJitterBuffer
	{
		private readonly MemorySpool m_Spool;

		public SpoolJitterBuffer()
		{
			m_Spool = new MemorySpool(2400);
		}

		void IDisposable.Dispose()
		{ }

		[TODO]
		void MediaJitterBuffer.Clear()
		{ }

		MediaFrameResult MediaJitterBuffer.Read(byte[] buffer, int offset, ref int count)
		{
			// count is replaced with the number of bytes actually read. Zero or less means the
			// spool held nothing, and the caller gets NoFrame.
			count = m_Spool.Read(buffer, offset, count);

			if (count <= 0)
				return MediaFrameResult.NoFrame;

			return MediaFrameResult.Success;
		}

		void MediaJitterBuffer.Update(int sampleRate, int bitsPerChannel, int channels)
		{ }

		MediaFrameResult MediaStream.Test(MediaFrame frame) { return MediaFrameResult.Success; }

		MediaFrameResult MediaStream.Write(MediaFrame frame)
		{
			var segment = frame.Data;

			m_Spool.Write(segment.Array, segment.Offset, segment.Count);

			return MediaFrameResult.Success;
		}
	}
}
