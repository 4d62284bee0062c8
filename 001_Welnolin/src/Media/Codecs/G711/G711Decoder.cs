namespace Welnolin.Media.Codecs.G711
{
    using System;

    /// <summary>
    /// Expands one G.711 byte into one 16-bit sample; the PCM keeps the stream's sample rate and
    /// channel count. Stateless, so frames may arrive in any order.
    /// </summary>
    abstract class G711Decoder : Decoder
    {
        readonly Int16[] m_Table;
        readonly PCMCodec m_Codec;

        protected G711Decoder(Int16[] table, Int32 sampleRate, Byte channels)
        {
            m_Table = table;
            m_Codec = new PCMCodec(sampleRate, 16, channels);
        }

        public PCMCodec Codec => m_Codec;

        /// <summary>
        /// Returns the bytes written: two per code byte. decoded must hold them.
        /// </summary>
        public Int32 Decode(MediaMemorySegment encoded, MediaMemorySegment decoded)
        {
            Byte[] src = encoded.Memory.UInt8;
            Int16[] dst = decoded.Memory.Int16;
            Int32 offset = decoded.Int16Offset;
            Int32 count = encoded.UInt8Length;

            for (Int32 i = 0; i < count; ++i)
            {
                dst[offset + i] = m_Table[src[encoded.UInt8Offset + i]];
            }

            return count * 2;
        }

        public void Dispose()
        {
        }
    }

    sealed class G711aDecoder : G711Decoder
    {
        public G711aDecoder(Int32 sampleRate, Byte channels) : base(G711Utility.A2L, sampleRate, channels)
        {
        }
    }

    sealed class G711uDecoder : G711Decoder
    {
        public G711uDecoder(Int32 sampleRate, Byte channels) : base(G711Utility.U2L, sampleRate, channels)
        {
        }
    }
}
