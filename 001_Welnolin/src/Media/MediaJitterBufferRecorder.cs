using System;
using System.IO;
using Welnolin.Text;

namespace Welnolin.Media {
	/// <summary>
	/// A jitter buffer that records a stream.
	/// </summary>
	sealed class MediaJitterBufferRecorder: MediaJitterBuffer {

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="MediaJitterBufferRecorder"/> class.
		/// </summary>
		/// <param name="buffer">The underlying jitter buffer.</param>
		/// <param name="stream">The output stream.</param>
		public MediaJitterBufferRecorder(MediaJitterBuffer buffer, Stream stream) {
			Constraints.NotNull(buffer, "buffer");
			Constraints.NotNull(stream, "stream");

			// Checked here so a read-only stream fails at construction, not when the writer is
			// first used.
			if(!stream.CanWrite) {
				throw new InvalidOperationException("stream is not writable");
			}

			this.m_Buffer = buffer;
			this.m_Stream = stream;
			this.m_Writer = new BinaryWriter(stream);
		}

		#endregion
		
		#region Methods

		/// <summary>
		/// Recording is not wired yet: the timestamp is always 0 and no header is written.
		/// </summary>
		long GetTimestamp() {
			return 0;
		} 

		void WriteHead(long ts, byte type) {
		}

		#endregion

		#region MediaJitterBuffer

		/// <summary>
		/// Clears the bufer.
		/// </summary>
		public void Clear() {
			// This wrapper is write-only. Clear, Read and Test all throw.
			throw new NotSupportedException();
		}

		/// <summary>
		/// Disposes the underlying resources.
		/// </summary>
		public void Dispose() {
			// The nested using blocks dispose the writer first and the stream last, after both are
			// flushed.
			using(m_Stream) {
				using(m_Writer) {
					m_Writer.Flush();
					m_Stream.Flush();
				}
			}
		}

		/// <summary>
		/// Reads data.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <param name="offset">The offset to start writing at.</param>
		/// <param name="count">The count of bytes.</param>
		/// <returns>Frame result.</returns>
		public MediaFrameResult Read(byte[] buffer, int offset, ref int count) {
			throw new NotSupportedException();
		}

		/// <summary>
		/// Update settings.
		/// </summary>
		/// <param name="sampleRate">The sample rate.</param>
		/// <param name="bitsPerChannel">The bits per channel (8 or 16).</param>
		/// <param name="channels">The channels (1 or 2).</param>
		void MediaJitterBuffer.Update(int sampleRate, int bitsPerChannel, int channels) {
		}

		/// <summary>
		/// Tests against the writer timestamp.
		/// </summary>
		/// <param name="frame">The frame.</param>
		/// <returns>Frame result.</returns>
		public MediaFrameResult Test(MediaFrame frame) {
			throw new NotSupportedException();
		}


		/// <summary>
		/// Frames pass straight to the wrapped buffer, and its result is returned unchanged.
		/// </summary>
		public MediaFrameResult Write(MediaFrame frame) {
			return this.m_Buffer.Write(frame);
		}

		#endregion

		readonly MediaJitterBuffer m_Buffer;
		readonly Stream m_Stream;
		readonly BinaryWriter m_Writer;
	}
}
