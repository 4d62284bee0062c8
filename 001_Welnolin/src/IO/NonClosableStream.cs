using System;
using System.IO;

namespace Welnolin.IO
{
    /// <summary>
    /// Passes every call to the wrapped stream, except that closing it leaves the wrapped stream
    /// open, so the owner can go on using it.
    /// </summary>
    public class NonClosableStream : Stream
    {
        protected readonly Stream p_Stream;
        private readonly bool m_closeInner;

        public NonClosableStream(Stream stream)
            : this(stream, false)
        {
        }

        /// <summary>
        /// closeInner lets a subclass own the wrapped stream. The public constructor always passes
        /// false.
        /// </summary>
        protected NonClosableStream(Stream stream, bool closeInner)
        {
            Constraints.NotNull(stream, nameof(stream));

            p_Stream = stream;
            m_closeInner = closeInner;
        }

        public override bool CanRead => p_Stream.CanRead;

        public override bool CanSeek => p_Stream.CanSeek;

        public override bool CanWrite => p_Stream.CanWrite;

        public override long Length => p_Stream.Length;

        public override long Position
        {
            get => p_Stream.Position;
            set => p_Stream.Position = value;
        }

        public override void Flush()
        {
            p_Stream.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return p_Stream.Read(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return p_Stream.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            p_Stream.SetLength(value);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            p_Stream.Write(buffer, offset, count);
        }

        protected override void Dispose(bool disposing)
        {
            // The wrapped stream is disposed only when owned, and before the base stream is marked
            // disposed.
            if (disposing && m_closeInner)
                p_Stream.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Reports the position reached after every read or write to progress, against the given
    /// total length (0 if unknown). Closing it closes the wrapped stream unless makeUnclosable.
    /// </summary>
    public sealed class StreamWithProgress : NonClosableStream
    {
        private readonly long m_length;
        private readonly IProgress<StreamProgress> m_Progress;
        /// <summary>
        /// Counts bytes read plus bytes written through this wrapper since it was made. Seeking
        /// doesn't change it, so it can differ from Position.
        /// </summary>
        private long m_position;

        public StreamWithProgress(Stream stream, bool makeUnclosable, long length, IProgress<StreamProgress> progress)
            : base(stream, !makeUnclosable)
        {
            m_length = length;
            m_Progress = progress;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var n = p_Stream.Read(buffer, offset, count);
            // A zero read marks the end of the stream and is not reported.
            if (n > 0)
                Report(n);
            return n;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            p_Stream.Write(buffer, offset, count);
            // Reported only after the wrapped write returns, so a write that throws is not
            // counted.
            Report(count);
        }

        private void Report(int count)
        {
            m_position += count;
            // progress may be null. Counting then goes on, but nothing is reported.
            m_Progress?.Report(new StreamProgress(m_position, m_length));
        }
    }
}
