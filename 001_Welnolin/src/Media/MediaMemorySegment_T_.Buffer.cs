/*
 * Allocates a fixed-size array of value-type elements and exposes it as one ArraySegment that
 * covers the whole array.
 */
using System;

namespace Welnolin.Media
{
	public struct MediaBuffer<T> where T : struct
	{
		/// <summary>
		/// This size counts elements of T, not bytes.
		/// </summary>
		private const Int32 BufferSize = 96000;

		public readonly ArraySegment<T> Segment;

		public T[] Array { get { return Segment.Array; } }

		public Int32 Count { get { return Segment.Count; } }

		public Int32 Offset { get { return Segment.Offset; } }

		private MediaBuffer(T[] buffer)
		{
			Segment = new ArraySegment<T>(buffer);
		}

		public static MediaBuffer<T> Allocate()
		{
			return new MediaBuffer<T>(new T[BufferSize]);
		}
	}
}
