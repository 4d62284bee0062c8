using System;
using System.Collections.Generic;
using System.IO;

namespace Welnolin.IO
{
    /// <summary>
    /// Reads the given streams one after the other as one forward-only stream; disposing it
    /// disposes them all.
    /// </summary>
    public sealed class StreamCollection : Stream
    {
        private readonly List<Stream> m_Streams;
        private int m_index;
        private long m_position;

        public StreamCollection(IEnumerable<Stream> streams)
        {
            Constraints.NotNull(streams, nameof(streams));

            // Copied, so later changes to the given sequence don't affect this stream.
            m_Streams = new List<Stream>(streams);
        }

        public override bool CanRead => true;

        public override bool CanSeek => false;

        public override bool CanWrite => false;

        /// <summary>
        /// The sum of the lengths; throws NotSupportedException if a stream cannot tell its length.
        /// </summary>
        public override long Length
        {
            get
            {
                long length = 0;
                foreach (var stream in m_Streams)
                    length += stream.Length;
                return length;
            }
        }

        public override long Position
        {
            get => m_position;
            set => throw new NotSupportedException();
        }

        public override void Flush()
        {
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            while (m_index < m_Streams.Count)
            {
                // One call never spans two streams. With streams of 3 and 5 bytes, reads of 8
                // return 3, then 5, then 0.
                var n = m_Streams[m_index].Read(buffer, offset, count);
                // A zero-byte request returns 0 at once. Without the count check, it would skip
                // every stream as ended.
                if (n > 0 || count == 0)
                {
                    // Counts only the bytes handed out, since the streams can't be sought.
                    m_position += n;
                    return n;
                }
                // A stream that gives 0 is treated as ended and is never read again.
                m_index++;
            }
            return 0;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Utility.SafeDispose(m_Streams.ToArray());
            base.Dispose(disposing);
        }
    }
}
