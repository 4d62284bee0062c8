using System;
using System.IO;

namespace Welnolin.IO
{
    /// <summary>
    /// A write-only stream into a caller's array. SetBuffer points it at a new array and offset;
    /// Position counts every byte written since creation, so the bytes one call wrote are the
    /// change in Position. Writing past the end of the array throws.
    /// </summary>
    public sealed class TargetableWriteStream : Stream
    {
        private byte[] m_buffer;
        private int m_offset;
        private long m_position;

        public TargetableWriteStream(byte[] buffer, int offset)
        {
            SetBuffer(buffer, offset);
        }

        public void SetBuffer(byte[] buffer, int offset)
        {
            Constraints.NotNull(buffer, nameof(buffer));
            Constraints.ZeroOrGreater(offset, nameof(offset));

            m_buffer = buffer;
            m_offset = offset;
        }

        public override bool CanRead => false;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        public override long Length => m_position;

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
            throw new NotSupportedException();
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
            Buffer.BlockCopy(buffer, offset, m_buffer, m_offset, count);
            m_offset += count;
            m_position += count;
        }
    }
}
