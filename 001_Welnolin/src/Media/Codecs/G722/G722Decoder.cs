namespace Welnolin.Media.Codecs.G722
{
    using System;

    /// <summary>
    /// G.722 at 64 kbit/s: each code byte gives two samples of 16 kHz 16-bit mono PCM. Stateful,
    /// so one stream's frames go through one instance in order.
    /// </summary>
    sealed class G722Decoder : Decoder
    {
        static readonly PCMCodec ms_PCMCodec = new PCMCodec(16000, 16, 1);

        readonly G722Band m_Low = new G722Band(false);
        readonly G722Band m_High = new G722Band(true);
        readonly Int32[] m_x = new Int32[24];

        public PCMCodec Codec => ms_PCMCodec;

        /// <summary>
        /// Returns the bytes written: four per code byte.
        /// </summary>
        public Int32 Decode(MediaMemorySegment encoded, MediaMemorySegment decoded)
        {
            Byte[] src = encoded.Memory.UInt8;
            Int16[] amp = decoded.Memory.Int16;
            Int32 dst = decoded.Int16Offset;
            Int32 count = encoded.UInt8Length;

            for (Int32 n = 0; n < count; ++n)
            {
                Int32 code = src[encoded.UInt8Offset + n];
                Int32 ilow = code & 0x3F;
                Int32 ihigh = code >> 6;

                // Lower band: INVQBL gives the output from the 6-bit code, INVQAL the 4-bit
                // difference that drives the adaptation.
                Int32 rlow = m_Low.s + ((m_Low.det * G722Band.qm6[ilow]) >> 15);
                rlow = Math.Max(-16384, Math.Min(rlow, 16383));
                m_Low.Update(ilow >> 2, (m_Low.det * G722Band.qm4[ilow >> 2]) >> 15);

                // Higher band: INVQAH.
                Int32 dhigh = (m_High.det * G722Band.qm2[ihigh]) >> 15;
                Int32 rhigh = Math.Max(-16384, Math.Min(dhigh + m_High.s, 16383));
                m_High.Update(ihigh, dhigh);

                // Receive QMF: joins the two bands into two output samples.
                Array.Copy(m_x, 2, m_x, 0, 22);
                m_x[22] = rlow + rhigh;
                m_x[23] = rlow - rhigh;
                Int32 out1 = 0, out2 = 0;
                for (Int32 i = 0; i < 12; ++i)
                {
                    out2 += m_x[2 * i] * G722Band.qmf[i];
                    out1 += m_x[2 * i + 1] * G722Band.qmf[11 - i];
                }

                amp[dst++] = (Int16)G722Band.Saturate(out1 >> 11);
                amp[dst++] = (Int16)G722Band.Saturate(out2 >> 11);
            }

            return count * 4;
        }

        public void Dispose()
        {
        }
    }
}
