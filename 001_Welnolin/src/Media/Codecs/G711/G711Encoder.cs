namespace Welnolin.Media.Codecs.G711
{
    using System;

    /// <summary>
    /// Compands each 16-bit sample into one G.711 byte. Stateless.
    /// </summary>
    abstract class G711Encoder : Encoder
    {
        /// <summary>
        /// Indexed by the sample's 16 bits read as unsigned, so it needs 65536 entries. A sample of
        /// -1 reads entry 65535.
        /// </summary>
        readonly Byte[] m_Table;
        readonly PCMCodec m_Codec;

        protected G711Encoder(Byte[] table, Int32 sampleRate, Byte channels)
        {
            m_Table = table;
            // Describes the 16-bit PCM that Encode takes.
            m_Codec = new PCMCodec(sampleRate, 16, channels);
        }

        public PCMCodec Codec => m_Codec;

        /// <summary>
        /// Returns the bytes written: one per input sample; an odd trailing byte is ignored.
        /// </summary>
        public Int32 Encode(MediaMemorySegment decoded, MediaMemorySegment encoded)
        {
            Int16[] src = decoded.Memory.Int16;
            Byte[] dst = encoded.Memory.UInt8;
            Int32 offset = decoded.Int16Offset;
            Int32 count = decoded.Int16Length;

            for (Int32 i = 0; i < count; ++i)
            {
                // The encoded segment must have room for count bytes past its UInt8Offset.
                dst[encoded.UInt8Offset + i] = m_Table[(UInt16)src[offset + i]];
            }

            return count;
        }

        public void Dispose()
        {
        }
    }

    sealed class G711aEncoder : G711Encoder
    {
        public G711aEncoder(Int32 sampleRate, Byte channels) : base(G711Utility.L2AFull, sampleRate, channels)
        {
        }
    }

    sealed class G711uEncoder : G711Encoder
    {
        public G711uEncoder(Int32 sampleRate, Byte channels) : base(G711Utility.L2U, sampleRate, channels)
        {
        }
    }
}
