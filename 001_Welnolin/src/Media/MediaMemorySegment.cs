/*
 * Describes a byte range inside a MediaMemory buffer. It gives the range's start and length in
 * units of each element type, so callers can index the typed views that share that buffer. Offset
 * and OctetCount are stored in bytes, and every typed offset and length comes from integer
 * division. The instance Create keeps the buffer and start and replaces only the length. ToStream
 * exposes the range as a stream over the same bytes.
 */
using System;
using System.IO;

namespace Welnolin.Media
{
	public struct MediaMemorySegment
	{
		public readonly MediaMemory Memory;
		public readonly int Offset;
		public readonly int OctetCount;

		public int DoubleLength { get { return OctetCount/8; } }
		/// <summary>
		/// These divisions truncate. With Offset 6, Int32Offset is 1 and Int64Offset is 0, so a
		/// typed offset marks the exact start only when Offset is a multiple of the element size.
		/// </summary>
		public int DoubleOffset { get { return Offset/8; } }

		public int FloatLength { get { return OctetCount/4; } }
		public int FloatOffset { get { return Offset/4; } }

		public int Int16Length { get { return OctetCount/2; } }
		public int Int16Offset { get { return Offset/2; } }

		public int Int32Length { get { return OctetCount/4; } }
		public int Int32Offset { get { return Offset/4; } }

		public int Int64Length { get { return OctetCount/8; } }
		public int Int64Offset { get { return Offset/8; } }

		public int Int8Length { get { return OctetCount; } }
		public int Int8Offset { get { return Offset; } }

		public int UInt16Length { get { return OctetCount/2; } }
		public int UInt16Offset { get { return Offset/2; } }

		public int UInt32Length { get { return OctetCount/4; } }
		public int UInt32Offset { get { return Offset/4; } }

		public int UInt64Length { get { return OctetCount/8; } }
		public int UInt64Offset { get { return Offset/8; } }

		public int UInt8Length { get { return OctetCount; } }
		public int UInt8Offset { get { return Offset; } }

		public MediaMemorySegment(MediaMemory memory, int offset, int octetCount)
		{
			// octetCount is checked before any field is set. offset is stored as given.
			Constraints.PositiveInteger(octetCount, "octetCount");

			Memory     = memory;
			Offset     = offset;
			OctetCount = octetCount;
		}

		public static MediaMemorySegment Allocate()
		{
			return Create(MediaMemory.Allocate());
		}

		/// <summary>
		/// Keeps Memory and Offset and replaces only the length in bytes.
		/// </summary>
		public MediaMemorySegment Create(int octetCount)
		{
			return new MediaMemorySegment(this.Memory, this.Offset, octetCount);
		}

		public static MediaMemorySegment Create(MediaMemory memory)
		{
			return new MediaMemorySegment(memory, 0, memory.OctetCount);
		}

		public static MediaMemorySegment Create(Byte[] buffer, Int32 offset, Int32 count)
		{
			return new MediaMemorySegment(MediaMemory.Create(buffer), offset, count);
		}

		public static MediaMemorySegment Create(ArraySegment<Byte> data)
		{
			return new MediaMemorySegment
				(
					MediaMemory.Create(data.Array),
					data.Offset,
					data.Count
				);
		}

		public Stream ToStream()
		{
			// The stream is writable, so writes change the shared buffer. A MemoryStream built
			// over a given array cannot grow past UInt8Length.
			return new MemoryStream(Memory.UInt8, UInt8Offset, UInt8Length, true);
		}
	}
}
