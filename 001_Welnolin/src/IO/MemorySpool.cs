/*
 * Implements an in-memory ring buffer as a Stream. One fixed array is shared by a reader stream
 * and a writer stream, and each keeps its own position that wraps to 0 at the array end. Writes on
 * the spool go to the writer and reads go to the reader, which treats the writer's position as the
 * end of data, so reading stops when the two positions meet. The spool itself cannot seek and has
 * no length or position, while the inner streams expose positions through a wrapping Seek. Async
 * overloads finish synchronously.
 */
using System;
namespace Welnolin.IO
{
	using Threading;
	using System.Threading.Tasks;
	using Byte=System.Byte;
	using ByteArray=System.Byte[];
	using Buffer=System.Buffer;
	using CancellationToken=System.Threading.CancellationToken;
	using MathEx=System.Math;
	using NotSupportedException=System.NotSupportedException;
	using Stream=System.IO.Stream;
	using SeekOrigin=System.IO.SeekOrigin;

	[TODO("dtcorlib; DONE")]
	public sealed class MemorySpool : Stream, System.IDisposable
	{
		private readonly ByteArray m_buffer;
		private readonly _ReadStream m_ReadStream;
		private readonly _WriteStream m_WriteStream;

		/// <summary>
		/// Distance from the read position forward to the write position around the ring: with
		/// length 8, read at 6 and write at 2, write becomes 10 and 4 bytes are available.
		/// </summary>
		public Int32 Available
		{
			get
			{
				Int32 read = (Int32) m_ReadStream.Position;
				Int32 write = (Int32) m_WriteStream.Position;
				Int32 bufferLength = m_buffer.Length;
				if(write < read)
					write += bufferLength;

				return write - read;
			}
		}

		public override Boolean CanRead => true;

		public override Boolean CanSeek => false;

		public override Boolean CanTimeout => false;

		public override Boolean CanWrite => true;

		public override Int64 Length { get { throw new NotSupportedException(); } }

		public override Int64 Position
		{
			get => throw new NotSupportedException();
			set => throw new NotSupportedException();
		}

		public Stream ReadStream => m_ReadStream;

		public Stream WriteStream => m_WriteStream;


		public MemorySpool(Int32 bufferSize)
		{
			Constraints.PositiveInteger(bufferSize);

			m_buffer = new Byte[bufferSize];
			m_WriteStream = new _WriteStream(m_buffer);
			// The reader needs the writer to learn where data ends, so the writer is built first.
			m_ReadStream = new _ReadStream(m_buffer, m_WriteStream);
		}

		public override void Flush()
		{
			// Avoid accidentally throwing the baseclass NotSupportedException
		}

		public override Int32 Read(ByteArray buffer, Int32 offset, Int32 count)
		{
			return m_ReadStream.Read(buffer, offset, count);
		}

		public override Task<Int32> ReadAsync(ByteArray buffer, Int32 offset, Int32 count, CancellationToken cancellationToken)
		{
			return m_ReadStream.ReadAsync(buffer, offset, count, cancellationToken);
		}

		public override Int32 ReadByte()
		{
			return m_ReadStream.ReadByte();
		}

		public override Int64 Seek(Int64 offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(Int64 value)
		{
			throw new NotSupportedException();
		}

		public override void Write(ByteArray buffer, Int32 offset, Int32 count)
		{
			m_WriteStream.Write(buffer, offset, count);
		}

		public override Task WriteAsync(ByteArray buffer, Int32 offset, Int32 count, CancellationToken cancellationToken)
		{
			return m_WriteStream.WriteAsync(buffer, offset, count, cancellationToken);
		}

		public override void WriteByte(Byte value)
		{
			m_WriteStream.WriteByte(value);
		}

		protected override void Dispose(Boolean disposing)
		{
			if(disposing)
			{
				m_ReadStream.Dispose();
				m_WriteStream.Dispose();
			}
		}

		/// <summary>
		/// Shared base for the two position holders; both address the whole array and differ only
		/// in whether Read or Write is allowed.
		/// </summary>
		private abstract class _BaseStream : Stream
		{
			protected readonly Byte[] p_buffer;
			protected Int32 p_index;
			protected readonly Int32 p_length;

			public override Boolean CanRead => false;

			public sealed override Boolean CanSeek => true;

			public sealed override Boolean CanTimeout => false;

			public override Boolean CanWrite => false;

			public sealed override Int64 Length => p_length;

			/// <summary>
			/// The setter goes through Seek, so assigned values wrap as well.
			/// </summary>
			public sealed override Int64 Position
			{
				get => p_index;
				set => Seek(value, SeekOrigin.Begin);
			}


			protected _BaseStream(Byte[] buffer)
			{
				Constraints.NotNull(buffer);

				p_buffer = buffer;
				p_length = buffer.Length;
			}

			public sealed override void Flush()
			{
				// Avoid accidentally throwing the baseclass NotSupportedException
			}

			public override Int32 Read(Byte[] buffer, Int32 offset, Int32 count)
			{
				throw new NotSupportedException();
			}

			/// <summary>
			/// Maps any offset onto 0 to length - 1. With length 8: Begin 19 reduces to 11, then 3;
			/// Begin 8 stays 8 and the modulo makes it 0; Current 5 from position 6 gives 11, then
			/// 3; End 2 gives 8 - 2 = 6; Begin -3 gives -3 % 8 = -3, then 5.
			/// </summary>
			public sealed override Int64 Seek(Int64 offset, SeekOrigin origin)
			{
				Int32 n = (Int32) offset;
				Int32 r = p_length;

				switch(origin)
				{
					case SeekOrigin.Begin:
						// Reduces n by the length until n is no more than it; n equal to the
						// length is wrapped to 0 below.
						while(n > r)
							n -= r;

						break;
					case SeekOrigin.Current:
						n += p_index;
						while(n > r)
							n -= r;

						break;
					case SeekOrigin.End:
						while(n > r)
							n -= r;

						n = p_length - n;
						break;
					default:
						throw new System.ArgumentOutOfRangeException(nameof(origin));
				}

				n %= r;
				if(n < 0)
					n += r;

				p_index = n;
				return n;
			}

			public sealed override void SetLength(Int64 value)
			{
				// Avoid accidentally throwing the baseclass NotSupportedException
			}

			public override void Write(Byte[] buffer, Int32 offset, Int32 count)
			{
				throw new NotSupportedException();
			}
		}

		private sealed class _ReadStream : _BaseStream
		{
			private readonly Stream m_WriteStream;

			public override Boolean CanRead => true;

			public _ReadStream(Byte[] buffer, Stream writeStream)
				: base(buffer)
			{
				Constraints.NotNull(writeStream);

				m_WriteStream = writeStream;
			}

			public override Int32 Read(Byte[] buffer, Int32 offset, Int32 count)
			{
				Constraints.NotNull(buffer);
				Constraints.ZeroOrGreater(offset);
				Constraints.PositiveInteger(count);

				// Data lies from this reader's position up to the writer's position; equal
				// positions mean nothing is left to read.
				Int32 origIndex = p_index;
				Int32 bufferLength = p_length;
				Int32 end = (Int32) m_WriteStream.Position;

				// No more data available
				if(origIndex == end)
					return 0;

				// Check for wrap around
				if(end < origIndex)
					end += bufferLength;

				Int32 available = end - origIndex;

				// Do not copy more data than available
				if(available < count)
					count = available;

				// With length 8, position 6 and the writer at 2, end is 10 and 4 bytes are
				// available, so a request for 5 is cut to 4; target 10 passes the end, bytes 6 and
				// 7 are copied, then 0 and 1, and the position ends at 2.
				Int32 target = origIndex + count;

				// The caller will, potentially, have to do two read operations to read from both sides of the ring buffer
				if(target > bufferLength)
				{
					Int32 remaining = target - bufferLength;
					Int32 firstPart = count - remaining;

					Buffer.BlockCopy(p_buffer, origIndex, buffer, offset, firstPart);
					Buffer.BlockCopy(p_buffer, 0, buffer, offset + firstPart, remaining);

					p_index = remaining;
				}
				else
				{
					Buffer.BlockCopy(p_buffer, origIndex, buffer, offset, count);
					origIndex += count;
					// Landing exactly on the array end wraps to 0, so positions stay below the
					// length.
					if(origIndex >= bufferLength)
						origIndex = 0;

					p_index = origIndex;
				}

				return count;
			}

			public override Task<Int32> ReadAsync(ByteArray buffer, Int32 offset, Int32 count, CancellationToken cancellationToken)
			{
				cancellationToken.ThrowIfCancellationRequested();
				// Runs Read synchronously and wraps its count in a completed task.
				return Task.FromResult(Read(buffer, offset, count));
			}

			public override Int32 ReadByte()
			{
				Int32 origIndex = p_index;
				if(origIndex == m_WriteStream.Position)
					return -1;

				Byte value = p_buffer[origIndex];

				// After the last index the position wraps to 0.
				if(origIndex + 1 >= p_length)
				{
					p_index = 0;
					return value;
				}

				p_index++;
				return value;
			}
		}

		private sealed class _WriteStream : _BaseStream
		{
			public override Boolean CanWrite => true;

			public _WriteStream(Byte[] buffer)
				: base(buffer)
			{
			}

			public override void Write(Byte[] buffer, Int32 offset, Int32 count)
			{
				Constraints.NotNull(buffer);
				Constraints.ZeroOrGreater(offset);
				Constraints.PositiveInteger(count);

				Int32 origIndex = p_index;
				Int32 bufferLength = p_length;

				// A write longer than the ring keeps only its last bufferLength bytes: with length
				// 8, count 10 and offset 0, copying starts at offset 2 with count 8.
				if(count > bufferLength)
				{
					offset += (count - bufferLength);
					count = bufferLength;
				}

				// With length 8 and position 6, a 4-byte write puts 2 bytes at 6 and 7 and 2 at 0
				// and 1, leaving the position at 2. The writer moves by its own position alone.
				Int32 target = origIndex + count;
				
				// The caller will, potentially, have to do two write operations to write to both sides of the ring buffer
				if(target > bufferLength)
				{
					Int32 remaining = target - bufferLength;
					Int32 firstPart = count - remaining;

					Buffer.BlockCopy(buffer, offset, p_buffer, origIndex, firstPart);
					Buffer.BlockCopy(buffer, offset + firstPart, p_buffer, 0, remaining);

					p_index = remaining;
				}
				else
				{
					Buffer.BlockCopy(buffer, offset, p_buffer, origIndex, count);
					origIndex += count;
					if(origIndex >= bufferLength)
						origIndex = 0;

					p_index = origIndex;
				}
			}

			public override Task WriteAsync(ByteArray buffer, Int32 offset, Int32 count, CancellationToken cancellationToken)
			{
				// Cancellation is checked once, before the synchronous write.
				cancellationToken.ThrowIfCancellationRequested();
				Write(buffer, offset, count);
				return Empty.Task;
			}

			public override void WriteByte(Byte value)
			{
				Int32 origIndex = p_index;
				p_buffer[origIndex] = value;

				if(origIndex + 1 >= p_length)
				{
					p_index = 0;
					return;
				}

				p_index++;
			}
		}
	}
}
