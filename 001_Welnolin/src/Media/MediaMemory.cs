/*
 * Wraps one byte array so it can be read as an array of any primitive numeric type without
 * copying, and hands out ArraySegment views over it. Every array field sits at offset zero, so all
 * of them refer to the array that Create assigns through UInt8. Each element count is worked out
 * from the byte count.
 */
using System;
using System.Runtime.InteropServices;

namespace Welnolin.Media
{
	[StructLayout(LayoutKind.Explicit)]
	[TODO("reduce number of properties")]
	public struct MediaMemory
	{
		[FieldOffset(0)]
		public Double[] Double;

		[FieldOffset(0)]
		public Single[] Float;

		[FieldOffset(0)]
		public Int16[] Int16;

		[FieldOffset(0)]
		public Int32[] Int32;

		[FieldOffset(0)]
		public Int64[] Int64;

		[FieldOffset(0)]
		public SByte[] Int8;

		[FieldOffset(0)]
		public UInt16[] UInt16;

		[FieldOffset(0)]
		public UInt32[] UInt32;

		[FieldOffset(0)]
		public UInt64[] UInt64;

		[FieldOffset(0)]
		public Byte[] UInt8;

		/// <summary>
		/// Element counts truncate. A 10-byte buffer has DoubleLength 1 and FloatLength 2, and the
		/// leftover bytes are not counted.
		/// </summary>
		public Int32 DoubleLength { get { return OctetCount/8; } }

		public Int32 FloatLength { get { return OctetCount/4; } }

		public Int32 Int16Length { get { return OctetCount/2; } }

		public Int32 Int32Length { get { return OctetCount/4; } }

		public Int32 Int64Length { get { return OctetCount/8; } }

		public Int32 Int8Length { get { return OctetCount; } }

		public Int32 OctetCount { get { return UInt8.Length; } }

		public Int32 UInt16Length { get { return OctetCount/2; } }

		public Int32 UInt32Length { get { return OctetCount/4; } }

		public Int32 UInt64Length { get { return OctetCount/8; } }

		public Int32 UInt8Length { get { return OctetCount; } }

		/// <summary>
		/// The size is in bytes.
		/// </summary>
		public static MediaMemory Allocate(Int32 size=384000)
		{
			return Create(new Byte[size]);
		}

		public static MediaMemory Create(Byte[] buffer)
		{
			return new MediaMemory { UInt8 = buffer };
		}

		/// <summary>
		/// Offset and count are in Int32 elements, not bytes.
		/// </summary>
		public ArraySegment<Int32> ToInt32Segment(Int32 offset=0, Int32 count=0)
		{
			// A count of zero or less selects the elements from offset to the end.
			Int32 length = count > 0 ? count : Int32Length - offset;
			// With 16 bytes, Int32Length is 4. Offset 1 with count 0 gives length 3 and passes,
			// since 1 is not above 4-3. Offset 2 with count 3 throws, since 2 is above 1.
			if (offset > Int32Length - length)
				throw new ArgumentException("Offset and count exceed the element count.");
			return new ArraySegment<Int32>
				(
					Int32,
					offset,
					length
				);
		}

		/// <summary>
		/// Uses the same count defaulting as ToInt32Segment, but in bytes. Range errors surface
		/// from the ArraySegment constructor, not from a check here.
		/// </summary>
		public ArraySegment<Byte> ToUInt8Segment(Int32 offset=0, Int32 count=0)
		{
			return new ArraySegment<Byte>
				(
					UInt8,
					offset,
					count > 0 ? count : UInt8Length - offset
				);
		}
	}
}
