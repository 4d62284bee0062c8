/*
 * Keeps a growable byte queue in one array. Appends go to the end at m_writeIndex, while reads,
 * skips and peeks always take bytes from index 0 and shift what remains down to the front.
 * Capacity only grows, to exactly the length needed, and is not shrunk when data is consumed.
 * IndexOf searches only the filled part, and the peek and read methods report an empty queue with
 * -1 rather than 0.
 */
using System;
namespace Welnolin.IO
{
	using ByteArray=System.Byte[];
	using ArgumentOutOfRangeException=System.ArgumentOutOfRangeException;
	using Array=System.Array;
	using Buffer=System.Buffer;
	using MathEx=System.Math;

	internal sealed class DefaultBufferSpool : BufferSpool, System.IDisposable
	{
		private ByteArray m_buffer;
		/// <summary>
		/// Count of valid bytes, held at indices 0 to m_writeIndex - 1; anything at or beyond it is
		/// stale.
		/// </summary>
		private Int32 m_writeIndex;

		public Byte[] Buffer => m_buffer;

		public Int32 Capacity => m_buffer.Length;

		public Int32 Length => m_writeIndex;


		public DefaultBufferSpool(Int32 initialSize = 0)
		{
			m_buffer = new Byte[initialSize];
		}

		public void Append(Byte b)
		{
			Int32 n = m_writeIndex + 1;

			if(m_buffer.Length < n)
				Array.Resize(ref m_buffer, n);

			m_buffer[m_writeIndex++] = b;
		}

		public void Append(Byte[] buffer, Int32 offset, Int32 count)
		{
			Constraints.NotNull(buffer);
			Constraints.ZeroOrGreater(offset);
			Constraints.PositiveInteger(count);

			if(m_buffer.Length < m_writeIndex + count)
				Array.Resize(ref m_buffer, m_writeIndex + count);

			System.Buffer.BlockCopy(buffer, offset, m_buffer, m_writeIndex, count);
			m_writeIndex += count;
		}

		public void Dispose()
		{
		}

		public Int32 IndexOf(Byte b, Int32 startIndex = 0)
		{
			Constraints.ZeroOrGreater(startIndex);

			if(startIndex > m_writeIndex)
				throw new ArgumentOutOfRangeException(nameof(startIndex));

			// Limiting the count to m_writeIndex keeps stale bytes past the filled part out of the
			// search.
			return Array.IndexOf(m_buffer, b, startIndex, m_writeIndex - startIndex);
		}

		public Int32 IndexOf(Byte[] b, Int32 startIndex = 0)
		{
			Constraints.NotNull(b);
			Constraints.ZeroOrGreater(startIndex);

			if(startIndex > m_writeIndex)
				throw new ArgumentOutOfRangeException(nameof(startIndex));

			// Tries each start i in turn, and the inner loop counts how many bytes of b match from
			// i without passing the filled length. A full match leaves j equal to n2, which ends
			// the outer loop after i was already incremented, hence i - 1. For filled "abcab" and
			// b "ca", starts 0 and 1 fail, start 2 matches both bytes, i becomes 3 and 2 is
			// returned.
			Int32 i = startIndex, j = 0;
			Int32 n1 = m_buffer.Length;
			Int32 n2 = b.Length;
			while(i < n1 && j < n2 && i < m_writeIndex)
			{
				for(j = 0; j < n2 && i + j < m_writeIndex && m_buffer[i + j] == b[j]; j++)
				{
					// Test the remaining characters
				}

				i++;
			}

			return (j == n2) ? (i - 1) : -1;
		}

		public Int32 Peek(Byte[] buffer, Int32 offset, Int32 count)
		{
			Constraints.NotNull(buffer);
			Constraints.ZeroOrGreater(offset);
			Constraints.PositiveInteger(count);

			// Copies only the front min(Length, count) bytes and consumes nothing; Read builds on
			// this.
			count = MathEx.Min(m_writeIndex, count);

			if(count == 0)
				return -1;

			System.Buffer.BlockCopy(m_buffer, 0, buffer, offset, count);

			return count;
		}

		public Int32 PeekByte()
		{
			if(m_writeIndex == 0)
				return -1;

			return m_buffer[0];
		}

		public Int32 Read(Byte[] buffer, Int32 offset, Int32 count)
		{
			Constraints.NotNull(buffer);
			Constraints.ZeroOrGreater(offset);
			Constraints.PositiveInteger(count);

			count = Peek(buffer, offset, count);
			if(count < 0)
				return -1;

			// r bytes remain, and moving them to index 0 keeps the front of the queue at 0.
			Int32 r = m_writeIndex - count;
			if(r > 0)
				System.Buffer.BlockCopy(m_buffer, count, m_buffer, 0, r);

			m_writeIndex = r;

			return count;
		}

		public Int32 ReadByte()
		{
			if(m_writeIndex == 0)
				return -1;

			Int32 value = m_buffer[0];
			m_writeIndex--;
			if(m_writeIndex > 0)
				System.Buffer.BlockCopy(m_buffer, 1, m_buffer, 0, m_writeIndex);

			return value;
		}

		public void Skip(Int32 count)
		{
			Constraints.PositiveInteger(count);

			if(m_writeIndex == 0)
				return;

			// A skip of at least the whole content just empties the queue without copying.
			if(m_writeIndex <= count)
			{
				m_writeIndex = 0;
				return;
			}

			System.Buffer.BlockCopy(m_buffer, count, m_buffer, 0, m_writeIndex - count);
			m_writeIndex -= count;
		}
	}
}
