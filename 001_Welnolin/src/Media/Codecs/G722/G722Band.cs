namespace Welnolin.Media.Codecs.G722
{
    using System;

    /// <summary>
    /// ITU-T G.722 SB-ADPCM state of one sub-band (0 = lower, 1 = higher) with the shared tables.
    /// Encoder and decoder run the same adaptation, so both sides track each other as long as
    /// the codes arrive in order.
    /// </summary>
    sealed class G722Band
    {
        // Lower sub-band: decision levels, 6-bit codes for negative and positive differences,
        // inverse quantizers (6- and 4-bit), log scale factor adaptation.
        internal static readonly Int32[] q6 = { 0, 35, 72, 110, 150, 190, 233, 276, 323, 370, 422, 473, 530, 587, 650, 714,
            786, 858, 940, 1023, 1121, 1219, 1339, 1458, 1612, 1765, 1980, 2195, 2557, 2919, 0, 0 };
        internal static readonly Int32[] iln = { 0, 63, 62, 31, 30, 29, 28, 27, 26, 25, 24, 23, 22, 21, 20, 19, 18, 17, 16, 15,
            14, 13, 12, 11, 10, 9, 8, 7, 6, 5, 4, 0 };
        internal static readonly Int32[] ilp = { 0, 61, 60, 59, 58, 57, 56, 55, 54, 53, 52, 51, 50, 49, 48, 47, 46, 45, 44, 43,
            42, 41, 40, 39, 38, 37, 36, 35, 34, 33, 32, 0 };
        internal static readonly Int32[] qm6 = { -136, -136, -136, -136, -24808, -21904, -19008, -16704, -14984, -13512,
            -12280, -11192, -10232, -9360, -8576, -7856, -7192, -6576, -6000, -5456, -4944, -4464, -4008, -3576, -3168,
            -2776, -2400, -2032, -1688, -1360, -1040, -728, 24808, 21904, 19008, 16704, 14984, 13512, 12280, 11192, 10232,
            9360, 8576, 7856, 7192, 6576, 6000, 5456, 4944, 4464, 4008, 3576, 3168, 2776, 2400, 2032, 1688, 1360, 1040,
            728, 432, 136, -432, -136 };
        internal static readonly Int32[] qm4 = { 0, -20456, -12896, -8968, -6288, -4240, -2584, -1200, 20456, 12896, 8968,
            6288, 4240, 2584, 1200, 0 };
        static readonly Int32[] rl42 = { 0, 7, 6, 5, 4, 3, 2, 1, 7, 6, 5, 4, 3, 2, 1, 0 };
        static readonly Int32[] wl = { -60, -30, 58, 172, 334, 538, 1198, 3042 };

        // Higher sub-band: 2-bit codes, inverse quantizer, log scale factor adaptation.
        internal static readonly Int32[] ihn = { 0, 1, 0 };
        internal static readonly Int32[] ihp = { 0, 3, 2 };
        internal static readonly Int32[] qm2 = { -7408, -1616, 7408, 1616 };
        static readonly Int32[] rh2 = { 2, 1, 2, 1 };
        static readonly Int32[] wh = { 0, -214, 798 };

        // Scale factor antilog table, 2048 * 2^(i/32).
        static readonly Int32[] ilb = { 2048, 2093, 2139, 2186, 2233, 2282, 2332, 2383, 2435, 2489, 2543, 2599, 2656, 2714,
            2774, 2834, 2896, 2960, 3025, 3091, 3158, 3228, 3298, 3371, 3444, 3520, 3597, 3676, 3756, 3838, 3922, 4008 };

        // QMF taps h0, h2 .. h22; the odd taps are the same values in reverse.
        internal static readonly Int32[] qmf = { 3, -11, 12, 32, -210, 951, 3876, -805, 362, -156, 53, -11 };

        readonly Boolean m_high;

        public Int32 s;      // predicted signal
        public Int32 det;    // quantizer scale factor
        Int32 sp, sz, nb;
        readonly Int32[] r = new Int32[3], a = new Int32[3], ap = new Int32[3], p = new Int32[3];
        readonly Int32[] d = new Int32[7], b = new Int32[7], bp = new Int32[7];

        public G722Band(Boolean high)
        {
            m_high = high;
            det = high ? 8 : 32;
        }

        internal static Int32 Saturate(Int32 v)
        {
            return v > Int16.MaxValue ? Int16.MaxValue : (v < Int16.MinValue ? Int16.MinValue : v);
        }

        /// <summary>
        /// Adapts the scale factor to a code (a 4-bit lower-band or 2-bit higher-band code) and
        /// runs the predictor on the quantized difference dq (blocks 3 and 4 of G.722).
        /// </summary>
        public void Update(Int32 code, Int32 dq)
        {
            // LOGSCL / LOGSCH, SCALEL / SCALEH
            nb = ((nb * 127) >> 7) + (m_high ? wh[rh2[code]] : wl[rl42[code]]);
            nb = Math.Max(0, Math.Min(nb, m_high ? 22528 : 18432));
            Int32 shift = (m_high ? 10 : 8) - (nb >> 11);
            Int32 e = ilb[(nb >> 6) & 31];
            det = (shift < 0 ? e << -shift : e >> shift) << 2;

            // RECONS, PARREC
            d[0] = dq;
            r[0] = Saturate(s + dq);
            p[0] = Saturate(sz + dq);

            // UPPOL2
            Int32 sg0 = p[0] >> 15, sg1 = p[1] >> 15, sg2 = p[2] >> 15;
            Int32 wd1 = Saturate(a[1] << 2);
            Int32 wd2 = Math.Min(sg0 == sg1 ? -wd1 : wd1, 32767);
            Int32 wd3 = (sg0 == sg2 ? 128 : -128) + (wd2 >> 7) + ((a[2] * 32512) >> 15);
            ap[2] = Math.Max(-12288, Math.Min(wd3, 12288));

            // UPPOL1
            ap[1] = Saturate((sg0 == sg1 ? 192 : -192) + ((a[1] * 32640) >> 15));
            wd3 = Saturate(15360 - ap[2]);
            ap[1] = Math.Max(-wd3, Math.Min(ap[1], wd3));

            // UPZERO
            wd1 = dq == 0 ? 0 : 128;
            sg0 = dq >> 15;
            for (Int32 i = 1; i < 7; ++i)
            {
                bp[i] = Saturate(((d[i] >> 15) == sg0 ? wd1 : -wd1) + ((b[i] * 32640) >> 15));
            }

            // DELAYZ, DELAYA
            for (Int32 i = 6; i > 0; --i)
            {
                d[i] = d[i - 1];
                b[i] = bp[i];
            }

            for (Int32 i = 2; i > 0; --i)
            {
                r[i] = r[i - 1];
                p[i] = p[i - 1];
                a[i] = ap[i];
            }

            // FILTEP, FILTEZ, PREDIC
            sp = Saturate(((a[1] * Saturate(r[1] + r[1])) >> 15) + ((a[2] * Saturate(r[2] + r[2])) >> 15));
            sz = 0;
            for (Int32 i = 6; i > 0; --i)
            {
                sz += (b[i] * Saturate(d[i] + d[i])) >> 15;
            }

            sz = Saturate(sz);
            s = Saturate(sp + sz);
        }
    }
}
