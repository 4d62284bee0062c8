namespace Welnolin.Media.Codecs.G722
{
    using System;

    /// <summary>
    /// G.722 at 64 kbit/s: 16 kHz 16-bit mono PCM in, one byte (2 higher-band bits, 6 lower-band
    /// bits) per pair of samples out. Stateful, so one stream's frames go through one instance in
    /// order.
    /// </summary>
    sealed class G722Encoder : Encoder
    {
        static readonly PCMCodec ms_PCMCodec = new PCMCodec(16000, 16, 1);

        readonly G722Band m_Low = new G722Band(false);
        readonly G722Band m_High = new G722Band(true);
        readonly Int32[] m_x = new Int32[24];

        public PCMCodec Codec => ms_PCMCodec;

        /// <summary>
        /// Returns the code bytes written, one per two input samples; an odd last sample is
        /// dropped.
        /// </summary>
        public Int32 Encode(MediaMemorySegment decoded, MediaMemorySegment encoded)
        {
            Int16[] amp = decoded.Memory.Int16;
            Byte[] dst = encoded.Memory.UInt8;
            Int32 src = decoded.Int16Offset;
            Int32 count = decoded.Int16Length / 2;

            for (Int32 n = 0; n < count; ++n)
            {
                // Transmit QMF: splits two input samples into one lower- and one higher-band
                // sample.
                Array.Copy(m_x, 2, m_x, 0, 22);
                m_x[22] = amp[src++];
                m_x[23] = amp[src++];
                Int32 sumOdd = 0, sumEven = 0;
                for (Int32 i = 0; i < 12; ++i)
                {
                    sumOdd += m_x[2 * i] * G722Band.qmf[i];
                    sumEven += m_x[2 * i + 1] * G722Band.qmf[11 - i];
                }

                Int32 xlow = (sumEven + sumOdd) >> 14;
                Int32 xhigh = (sumEven - sumOdd) >> 14;

                // Lower band: SUBTRA, QUANTL, INVQAL.
                Int32 el = G722Band.Saturate(xlow - m_Low.s);
                Int32 wd = el >= 0 ? el : -(el + 1);
                Int32 i6 = 1;
                while (i6 < 30 && wd >= ((G722Band.q6[i6] * m_Low.det) >> 12))
                {
                    ++i6;
                }

                Int32 ilow = el < 0 ? G722Band.iln[i6] : G722Band.ilp[i6];
                Int32 ril = ilow >> 2;
                m_Low.Update(ril, (m_Low.det * G722Band.qm4[ril]) >> 15);

                // Higher band: SUBTRA, QUANTH, INVQAH.
                Int32 eh = G722Band.Saturate(xhigh - m_High.s);
                wd = eh >= 0 ? eh : -(eh + 1);
                Int32 mih = wd >= ((564 * m_High.det) >> 12) ? 2 : 1;
                Int32 ihigh = eh < 0 ? G722Band.ihn[mih] : G722Band.ihp[mih];
                m_High.Update(ihigh, (m_High.det * G722Band.qm2[ihigh]) >> 15);

                dst[encoded.UInt8Offset + n] = (Byte)((ihigh << 6) | ilow);
            }

            return count;
        }

        public void Dispose()
        {
        }
    }
}
