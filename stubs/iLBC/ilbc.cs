// Stands in for the managed iLBC library (namespace iLBC: ilbc_encoder, ilbc_decoder). It keeps
// the frame sizes of iLBC (20 ms: 160 samples in 38 bytes, 30 ms: 240 samples in 50 bytes), but
// is not iLBC: each frame word holds the mean of a run of samples, which the decoder spreads back.
using System;

namespace iLBC
{
    internal static class ilbc_frame
    {
        /// <summary>
        /// Samples per frame, and 16-bit words per encoded frame, for a mode of 20 or 30 ms.
        /// </summary>
        public static void Sizes(int mode, out int samples, out int words)
        {
            if (mode != 20 && mode != 30)
                throw new ArgumentOutOfRangeException(nameof(mode));

            samples = mode == 20 ? 160 : 240;
            words = mode == 20 ? 19 : 25;
        }

        /// <summary>
        /// Start of the run of samples that word i stands for.
        /// </summary>
        public static int RunStart(int i, int samples, int words) => i * samples / words;
    }

    public class ilbc_encoder
    {
        private readonly int m_samples, m_words;

        public ilbc_encoder(int mode)
        {
            ilbc_frame.Sizes(mode, out m_samples, out m_words);
        }

        /// <summary>
        /// Encodes one frame of samples; returns the number of bytes written to encoded.
        /// </summary>
        public int encode(short[] encoded, short[] decoded)
        {
            for (int i = 0; i < m_words; i++)
            {
                int s = ilbc_frame.RunStart(i, m_samples, m_words), e = ilbc_frame.RunStart(i + 1, m_samples, m_words), sum = 0;
                for (int j = s; j < e; j++)
                    sum += decoded[j];
                encoded[i] = (short)(sum / (e - s));
            }
            return m_words * sizeof(short);
        }
    }

    public class ilbc_decoder
    {
        private readonly int m_samples, m_words;

        public ilbc_decoder(int mode, int use_enhancer)
        {
            ilbc_frame.Sizes(mode, out m_samples, out m_words);
        }

        /// <summary>
        /// Decodes one frame (mode 1) or, for mode 0, a lost frame as silence; returns the number
        /// of samples written to decoded.
        /// </summary>
        public int decode(short[] decoded, short[] encoded, int mode)
        {
            for (int i = 0; i < m_words; i++)
                for (int j = ilbc_frame.RunStart(i, m_samples, m_words), e = ilbc_frame.RunStart(i + 1, m_samples, m_words); j < e; j++)
                    decoded[j] = mode == 0 ? (short)0 : encoded[i];
            return m_samples;
        }
    }
}
