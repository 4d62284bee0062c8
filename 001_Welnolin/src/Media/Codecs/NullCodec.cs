namespace Welnolin.Media.Codecs
{
    using System;

    /// <summary>
    /// Stands for an unknown codec: nothing is decoded or encoded, every call returns 0 bytes.
    /// </summary>
    public sealed class NullCodec : Decoder, Encoder
    {
        public static readonly NullCodec Instance = new NullCodec();

        NullCodec()
        {
        }

        public PCMCodec Codec => PCMCodec.L16_8000;

        public Int32 Decode(MediaMemorySegment encoded, MediaMemorySegment decoded)
        {
            return 0;
        }

        public Int32 Encode(MediaMemorySegment decoded, MediaMemorySegment encoded)
        {
            return 0;
        }

        public void Dispose()
        {
        }
    }
}
