namespace Welnolin.Media.Codecs
{
    using System;

    /// <summary>
    /// Takes encoded frames, decodes them and writes the PCM frames to a playback stream. Setting
    /// Decoder also hands it to the playback stream, which then expects the decoder's format.
    /// </summary>
    public sealed class StreamDecoder : MediaStream
    {
        readonly MediaDevicePlaybackStream m_Playback;
        readonly MediaMemorySegment m_Buffer = MediaMemorySegment.Allocate();
        Decoder m_Decoder;

        public StreamDecoder(MediaDevicePlaybackStream playback)
        {
            Constraints.NotNull(playback, "playback");

            m_Playback = playback;
        }

        public Decoder Decoder
        {
            get { return m_Decoder; }
            set
            {
                Constraints.NotNull(value, "value");
                m_Decoder = value;
                m_Playback.SetDecoder(value);
            }
        }

        /// <summary>
        /// Ordering (sequence number, marker) is the playback stream's decision.
        /// </summary>
        public MediaFrameResult Test(MediaFrame frame)
        {
            return m_Decoder == null ? MediaFrameResult.NotInitialized : m_Playback.Test(frame);
        }

        public MediaFrameResult Write(MediaFrame frame)
        {
            var decoder = m_Decoder;
            if (decoder == null)
                return MediaFrameResult.NotInitialized;

            if (frame.Data.Count == 0)
                return MediaFrameResult.Empty;

            lock (m_Buffer.Memory.UInt8)
            {
                var count = decoder.Decode(MediaMemorySegment.Create(frame.Data), m_Buffer);
                if (count <= 0)
                    return MediaFrameResult.Dropped;

                return m_Playback.Write(frame.WithData(m_Buffer.Memory.UInt8, 0, count));
            }
        }

        /// <summary>
        /// The decoder and the playback stream belong to the device.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
