using System;

namespace Welnolin.Media
{
    /// <summary>
    /// Represents a media frame.
    /// </summary>
    public struct MediaFrame
    {
        /// <summary>
        /// The segment is built from array, offset and count, so an invalid range fails here and
        /// not later when the data is read.
        /// </summary>
        public MediaFrame(byte[] array, int offset, int count, long ts = 0, ushort seqno = 0, MediaFrameFlag flags = MediaFrameFlag.None)
        {
            Data = new ArraySegment<byte>(array, offset, count);
            Timestamp = ts;
            SequenceNumber = seqno;
            Flags = flags;
        }

        public MediaFrame(ArraySegment<byte> data, long ts, ushort seqno, MediaFrameFlag flags = MediaFrameFlag.None)
        {
            Data = data;
            SequenceNumber = seqno;
            Timestamp = ts;
            Flags = flags;
        }

        public MediaFrame CopyTo(ArraySegment<byte> buffer)
        {
            return CopyTo(buffer, Timestamp);
        }

        /// <summary>
        /// Copies Data.Count bytes to the start of the buffer, which must hold at least that many
        /// bytes from its offset.
        /// </summary>
        public MediaFrame CopyTo(ArraySegment<byte> buffer, long ts)
        {
            Buffer.BlockCopy(Data.Array, Data.Offset, buffer.Array, buffer.Offset, Data.Count);
            // The copy keeps the sequence number but not the flags; a Marker bit on the source is
            // lost.
            return new MediaFrame(new ArraySegment<byte>(buffer.Array, buffer.Offset, Data.Count), ts, SequenceNumber);
        }

        public override string ToString()
        {
            return "seqno=" + SequenceNumber + " ts=" + Timestamp + " data=" + Data.Count;
        }

        /// <summary>
        /// Keeps the current array and offset and changes only the length; for example, offset 10
        /// with count 4 covers bytes 10 through 13.
        /// </summary>
        public MediaFrame WithData(int count)
        {
            return new MediaFrame(new ArraySegment<byte>(Data.Array, Data.Offset, count), Timestamp, SequenceNumber, Flags);
        }

        /// <summary>
        /// The offset is an absolute position in the array, not relative to the current
        /// Data.Offset.
        /// </summary>
        public MediaFrame WithData(int offset, int count)
        {
            return new MediaFrame(new ArraySegment<byte>(Data.Array, offset, count), Timestamp, SequenceNumber, Flags);
        }

        public MediaFrame WithData(byte[] data, int offset, int count)
        {
            return new MediaFrame(new ArraySegment<byte>(data, offset, count), Timestamp, SequenceNumber, Flags);
        }

        public MediaFrame WithData(ArraySegment<byte> data)
        {
            return new MediaFrame(data, Timestamp, SequenceNumber, Flags);
        }
        /// <summary>
        /// Gets whether the marker flag is set.
        /// <para>
        /// The remote marker flag bit (M bit) is interpreted by the RTP payload/media type;
        /// for audio, it should be set only for the first packet after each silence period
        /// (talk spurt) and for video, it should be set only for the last packet of each 
        /// frame (or each field when interlaced).
        /// </para>
        /// </summary>
        public bool HasMarker
        {
            get
            {
                return (Flags & MediaFrameFlag.Marker) == MediaFrameFlag.Marker;
            }
        }

        /// <summary>
        /// Gets the payload of the media frame.
        /// </summary>
        public readonly ArraySegment<byte> Data;

        /// <summary>
        /// Gets or sets extended information about the media frame.
        /// </summary>
        public MediaFrameFlag Flags;

        /// <summary>
        /// Gets the sequence number of the frame.
        /// </summary>
        public readonly ushort SequenceNumber;

        /// <summary>
        /// Gets the send/receive time of the packet frame.
        /// </summary>
        public readonly long Timestamp;
    }
}
