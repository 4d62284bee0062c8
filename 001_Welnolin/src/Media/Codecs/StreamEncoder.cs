namespace Welnolin.Media.Codecs
{
    using System;

    /// <summary>
    /// Receiver of a capture stream: takes its PCM frames, encodes them and writes the encoded
    /// frames to the output stream. Setting Encoder also hands it to the capture stream, which
    /// then delivers PCM in the encoder's format (and disposes an encoder it replaces).
    /// </summary>
    public sealed class StreamEncoder : MediaStream
    {
        readonly MediaCaptureStream m_Capture;
        readonly MediaStream m_Output;
        readonly MediaMemorySegment m_Buffer = MediaMemorySegment.Allocate();
        Encoder m_Encoder;

        public StreamEncoder(MediaCaptureStream capture, MediaStream output)
        {
            Constraints.NotNull(capture, "capture");
            Constraints.NotNull(output, "output");

            m_Capture = capture;
            m_Output = output;
        }

        public Encoder Encoder
        {
            get { return m_Encoder; }
            set
            {
                Constraints.NotNull(value, "value");
                m_Encoder = value;
                m_Capture.SetEncoder(value);
            }
        }

        /// <summary>
        /// Any PCM frame is taken once an encoder is set; the output sees only encoded frames.
        /// </summary>
        public MediaFrameResult Test(MediaFrame frame)
        {
            return m_Encoder == null ? MediaFrameResult.NotInitialized : MediaFrameResult.Success;
        }

        public MediaFrameResult Write(MediaFrame frame)
        {
            var encoder = m_Encoder;
            if (encoder == null)
                return MediaFrameResult.NotInitialized;

            if (frame.Data.Count == 0)
                return MediaFrameResult.Empty;

            int count;
            lock (m_Buffer.Memory.UInt8)
            {
                count = encoder.Encode(MediaMemorySegment.Create(frame.Data), m_Buffer);
                if (count <= 0)
                    return MediaFrameResult.Dropped;

                return m_Output.Write(frame.WithData(m_Buffer.Memory.UInt8, 0, count));
            }
        }

        /// <summary>
        /// The encoder belongs to the capture stream and the output to the caller.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
