namespace Welnolin.Media.Codecs.G726
{
    using System;

    /// <summary>
    /// One G.726 rate as both directions, joining an xG726Encoder and an xG726Decoder of that bit
    /// rate; each direction keeps its own state.
    /// </summary>
    abstract class G726Codec : Decoder, Encoder
    {
        readonly Decoder m_Decoder;
        readonly Encoder m_Encoder;

        /// <summary>
        /// bitRate is in bits per second. Both directions are built for the same rate.
        /// </summary>
        protected G726Codec(Int32 bitRate)
        {
            m_Decoder = xG726Decoder.Create(bitRate);
            m_Encoder = xG726Encoder.Create(bitRate);
        }

        /// <summary>
        /// The PCM format is taken from the decoder.
        /// </summary>
        public PCMCodec Codec => m_Decoder.Codec;

        public Int32 Decode(MediaMemorySegment encoded, MediaMemorySegment decoded)
        {
            return m_Decoder.Decode(encoded, decoded);
        }

        public Int32 Encode(MediaMemorySegment decoded, MediaMemorySegment encoded)
        {
            return m_Encoder.Encode(decoded, encoded);
        }

        /// <summary>
        /// Disposes both directions, which only this codec holds.
        /// </summary>
        public void Dispose()
        {
            m_Decoder.Dispose();
            m_Encoder.Dispose();
        }
    }

    sealed class G726_16 : G726Codec
    {
        public G726_16() : base(16000) { }
    }

    sealed class G726_24 : G726Codec
    {
        public G726_24() : base(24000) { }
    }

    sealed class G726_32 : G726Codec
    {
        public G726_32() : base(32000) { }
    }

    sealed class G726_40 : G726Codec
    {
        public G726_40() : base(40000) { }
    }
}
