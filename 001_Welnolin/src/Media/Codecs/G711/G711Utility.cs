namespace Welnolin.Media.Codecs.G711
{
    using System;

    /// <summary>
    /// ITU-T G.711 companding tables. A2L and U2L turn a code byte into 16-bit linear PCM;
    /// L2AFull and L2U are indexed by the 16-bit sample read as unsigned (0..65535).
    /// </summary>
    static class G711Utility
    {
        public static readonly Int16[] A2L = new Int16[256];
        public static readonly Int16[] U2L = new Int16[256];
        public static readonly Byte[] L2AFull = new Byte[65536];
        public static readonly Byte[] L2U = new Byte[65536];

        static G711Utility()
        {
            for (Int32 i = 0; i < 256; ++i)
            {
                A2L[i] = AlawToLinear((Byte)i);
                U2L[i] = UlawToLinear((Byte)i);
            }

            for (Int32 i = 0; i < 65536; ++i)
            {
                L2AFull[i] = LinearToAlaw((Int16)i);
                L2U[i] = LinearToUlaw((Int16)i);
            }
        }

        /// <summary>
        /// Segment (exponent) of a magnitude: the number of doublings above the first segment
        /// end, 8 when the magnitude is beyond the last segment.
        /// </summary>
        static Int32 Segment(Int32 magnitude, Int32 firstEnd)
        {
            Int32 seg = 0;
            while (seg < 8 && magnitude > ((firstEnd + 1) << seg) - 1)
            {
                ++seg;
            }

            return seg;
        }

        /// <summary>
        /// A-law works on 13 bits; even bits are inverted (XOR 0x55) and the sign bit is set for
        /// positive values.
        /// </summary>
        static Byte LinearToAlaw(Int16 pcm)
        {
            Int32 value = pcm >> 3;
            Int32 mask = 0xD5;
            if (value < 0)
            {
                mask = 0x55;
                value = -value - 1;
            }

            Int32 seg = Segment(value, 0x1F);
            if (seg >= 8)
            {
                return (Byte)(0x7F ^ mask);
            }

            Int32 aval = (seg << 4) | ((seg < 2 ? value >> 1 : value >> seg) & 0x0F);
            return (Byte)(aval ^ mask);
        }

        static Int16 AlawToLinear(Byte code)
        {
            Int32 a = code ^ 0x55;
            Int32 t = (a & 0x0F) << 4;
            Int32 seg = (a & 0x70) >> 4;
            if (seg == 0)
            {
                t += 8;
            }
            else
            {
                t = (t + 0x108) << (seg - 1);
            }

            return (Int16)((a & 0x80) != 0 ? t : -t);
        }

        /// <summary>
        /// mu-law works on 14 bits with a bias of 33 (0x84 &gt;&gt; 2); all bits are inverted.
        /// </summary>
        static Byte LinearToUlaw(Int16 pcm)
        {
            Int32 value = pcm >> 2;
            Int32 mask = 0xFF;
            if (value < 0)
            {
                value = -value;
                mask = 0x7F;
            }

            value = Math.Min(value, 8159) + 33;
            Int32 seg = Segment(value, 0x3F);
            if (seg >= 8)
            {
                return (Byte)(0x7F ^ mask);
            }

            return (Byte)(((seg << 4) | ((value >> (seg + 1)) & 0x0F)) ^ mask);
        }

        static Int16 UlawToLinear(Byte code)
        {
            Int32 u = ~code;
            Int32 t = (((u & 0x0F) << 3) + 0x84) << ((u & 0x70) >> 4);
            return (Int16)((u & 0x80) != 0 ? 0x84 - t : t - 0x84);
        }
    }
}
