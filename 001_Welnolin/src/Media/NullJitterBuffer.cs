/*
 * A jitter buffer that keeps nothing: every frame offered is reported as Dropped, every read
 * reports NoFrame, and clear, update and dispose do nothing.
 */
using System;

namespace Welnolin.Media
{
	public sealed class NullJitterBuffer: MediaJitterBuffer
	{
		/// <summary>
		/// Shared instance; the private constructor allows no other.
		/// </summary>
		public static readonly MediaJitterBuffer Instance = new NullJitterBuffer();

		private											NullJitterBuffer()
		{
		}

		void											MediaJitterBuffer.Clear()
		{
		}

		MediaFrameResult								MediaJitterBuffer.Read(byte[] buffer, int offset, ref int count)
		{
			return MediaFrameResult.NoFrame;
		}

		void											MediaJitterBuffer.Update(int sampleRate, int bitsPerChannel, int channels)
		{
		}

		MediaFrameResult								MediaStream.Test(MediaFrame frame)
		{
			return MediaFrameResult.Dropped;
		}

		MediaFrameResult								MediaStream.Write(MediaFrame frame)
		{
			return MediaFrameResult.Dropped;
		}

		void											IDisposable.Dispose()
		{
		}
	}
}
