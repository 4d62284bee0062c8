using System;
using System.IO;
using CSCore;
using Welnolin.IO;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Media._CSCore
{
    /// <summary>
    /// First in, first out buffer between captured data and the resampler (or a Media Foundation
    /// decoder): Write appends, Read takes what is there, and reports 0 when nothing is. Its format
    /// is the raw format of the owning capture stream.
    /// </summary>
    internal sealed class _CSCoreCaptureSpool : Stream, IWaveSource
    {
        /// <summary>
        /// One second of 48 kHz 32-bit stereo; older data is overwritten when nobody reads.
        /// </summary>
        private const int BufferSize = 384000;

        private readonly LogWriter m_Log;
        private readonly _CSCoreCaptureStream m_Owner;
        private readonly MemorySpool m_Spool = new MemorySpool(BufferSize);

        public _CSCoreCaptureSpool(LogWriter log, _CSCoreCaptureStream owner)
        {
            Constraints.NotNull(log, "log");

            m_Log = log;
            m_Owner = owner;
        }

        public WaveFormat WaveFormat => m_Owner?.RawFormat;

        public override bool CanRead => true;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        /// <summary>
        /// The bytes waiting to be read.
        /// </summary>
        public override long Length => m_Spool.Available;

        public override long Position
        {
            get => 0;
            set => throw new NotSupportedException();
        }

        public override void Flush()
        {
        }

        public override int Read(byte[] buffer, int offset, int count) => count <= 0 ? 0 : m_Spool.Read(buffer, offset, count);

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (count > 0)
                m_Spool.Write(buffer, offset, count);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_Log.Verbose("_CSCoreCaptureSpool.Dispose()");
                m_Spool.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
