namespace Welnolin.Media.Codecs
{
    using System;

    /// <summary>
    /// Linear PCM (L8, L16, L32): the payload carries samples in network byte order (RFC 3551),
    /// the PCM side in the codec's little-endian order, so both directions swap the bytes of
    /// each sample; 8-bit samples are copied.
    /// </summary>
    public sealed class LPCMCodec : Decoder, Encoder
    {
        readonly PCMCodec m_Codec;

        public LPCMCodec(PCMCodec codec)
        {
            Constraints.NotNull(codec, "codec");
            m_Codec = codec;
        }

        public PCMCodec Codec => m_Codec;

        public Int32 Decode(MediaMemorySegment encoded, MediaMemorySegment decoded)
        {
            return Swap(encoded, decoded);
        }

        public Int32 Encode(MediaMemorySegment decoded, MediaMemorySegment encoded)
        {
            return Swap(decoded, encoded);
        }

        /// <summary>
        /// Returns the bytes written: whole samples only, a trailing partial sample is dropped.
        /// </summary>
        Int32 Swap(MediaMemorySegment from, MediaMemorySegment to)
        {
            Int32 size = m_Codec.BytesPerSample;
            Int32 count = from.UInt8Length - from.UInt8Length % size;
            Byte[] src = from.Memory.UInt8, dst = to.Memory.UInt8;

            for (Int32 i = 0; i < count; i += size)
            {
                for (Int32 j = 0; j < size; ++j)
                {
                    dst[to.UInt8Offset + i + j] = src[from.UInt8Offset + i + size - 1 - j];
                }
            }

            return count;
        }

        public void Dispose()
        {
        }
    }
}
