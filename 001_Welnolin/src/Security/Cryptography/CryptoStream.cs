/*
 * A media stream that passes each written frame through a crypto transform before forwarding it to
 * an inner stream. Test rejects frames whose length is not a whole number of input blocks, and
 * otherwise defers to the inner stream. Dispose releases the transform and the inner stream unless
 * the caller asked to keep each one open.
 */
using System;

using Welnolin.Media;

namespace Welnolin.Security.Cryptography
{
    public sealed class CryptoStream : MediaStream
    {
        private const int BufferSize = 1500;
        /// <summary>
        /// One buffer is reused by every Write, so a frame's data is overwritten by the next call.
        /// </summary>
        private readonly byte[] m_buffer = new byte[BufferSize];
        private readonly bool m_leaveStreamOpen, m_leaveTransformOpen;
        private readonly MediaStream m_Stream;
        private readonly CryptoTransform m_Transform;

        public CryptoStream(CryptoTransform transform, MediaStream innerStream,
            bool leaveTransformOpen = false, bool leaveInnerStreamOpen = false)
        {
            transform.NotNull(nameof(transform));
            innerStream.NotNull(nameof(innerStream));

            m_Transform = transform;
            m_Stream = innerStream;

            m_leaveTransformOpen = leaveTransformOpen;
            m_leaveStreamOpen = leaveInnerStreamOpen;
        }

        MediaFrameResult MediaStream.Test(MediaFrame frame)
        {
            // For example, with an input block size of 16, a 40-byte frame is rejected, while a
            // 48-byte frame goes to the inner stream's Test.
            if (((frame.Data.Count % m_Transform.InputBlockSize) != 0))
                return MediaFrameResult.BlockUnalignment;

            return m_Stream.Test(frame);
        }

        MediaFrameResult MediaStream.Write(MediaFrame frame)
        {
            var output = m_Transform.TransformBlock(frame.Data.Array, frame.Data.Offset, frame.Data.Count, m_buffer, 0);
            // The forwarded frame carries only the output bytes the transform reported, starting
            // at offset 0.
            return m_Stream.Write(frame.WithData(m_buffer, 0, output));
        }

        void IDisposable.Dispose()
        {
            try
            {
                // The finally block disposes the inner stream even if disposing the transform
                // throws.
                if (!m_leaveTransformOpen)
                    m_Transform.Dispose();
            }
            finally
            {
                if (!m_leaveStreamOpen)
                    m_Stream.Dispose();
            }
        }
    }
}
