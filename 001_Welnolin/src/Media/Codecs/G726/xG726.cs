/*
 * Adaptive differential PCM codec for 16, 24, 32 and 40 kbit/s that turns each 16-bit linear
 * sample into a 2- to 5-bit code stored one per byte, and back again. Encoder and decoder run the
 * same cycle for each sample: predictor_zero and predictor_pole give the estimate se from the
 * history in s, step_size gives the scale y, quantize (encoding only) picks a code, reconstruct
 * turns the code into the quantized difference dq, and update adapts all of s. Encoder and decoder
 * stay in step only if every code passes once, in order, through one instance.
 */
namespace Welnolin.Media.Codecs.G726
{
    using System;

    using G711;

    /// <summary>
    /// All adaptive state lives in s, and both encode and decode read and change it, so one
    /// instance should serve one direction of one stream.
    /// </summary>
    sealed class xG726
    {
        // Adaptive predictor and quantizer state.
        struct _State
        {
            /// <summary>
            /// a holds the two pole coefficients and b the six zero coefficients, all starting at
            /// zero. update leaks and nudges them every sample and clears them together on a
            /// transition.
            /// </summary>
            public int[] a;
            /// <summary>
            /// ap is the speed control. At 256 or above, step_size uses yu alone; below that, it
            /// mixes in yl. update moves ap a sixteenth of the way toward 512 or toward 0 each
            /// sample.
            /// </summary>
            public int ap;
            public int[] b;
            /// <summary>
            /// dms and dml are short-term and long-term averages of the per-code fi value. dml is
            /// kept at four times the scale of dms, so update can compare dms &lt;&lt; 2 with dml.
            /// </summary>
            public int dml;
            public int dms;
            /// <summary>
            /// dq and sr keep the last six quantized differences and the last two reconstructed
            /// samples in the compact float form that update writes and fmult reads.
            /// </summary>
            public int[] dq;
            /// <summary>
            /// pk holds the signs of the last two dqsez values, with 1 meaning negative.
            /// </summary>
            public int[] pk;
            public int[] sr;
            /// <summary>
            /// td is set when a2 falls below -11776. When set, it makes update test for a
            /// transition on the next sample.
            /// </summary>
            public int td;
            /// <summary>
            /// yu is the fast scale factor, held within 544..5120. yl is the slow one, kept at 64
            /// times the scale of yu, so yl &gt;&gt; 6 is comparable to yu.
            /// </summary>
            public int yl;
            public int yu;

            /// <summary>
            /// The start values give yl &gt;&gt; 6 = 34816 &gt;&gt; 6 = 544 = yu, so the first
            /// step_size is 544 whatever ap holds. The 32 stored in sr and dq is the float form of
            /// zero used by update (exponent 0, mantissa 32). With zero coefficients, fmult of such
            /// a value returns 0, so the first estimate se is 0.
            /// </summary>
            public static _State Create()
            {
                _State state;

                state = default(_State);
                state.a = new Int32[2];
                state.b = new Int32[6];
                state.dq = new Int32[6];
                state.pk = new Int32[2];
                state.sr = new Int32[2];
                state.yl = 34816;
                state.yu = 544;
                state.sr[0] = state.sr[1] = 32;
                for (Int32 i = 0; i < 6; ++i)
                {
                    state.dq[i] = 32;
                }

                return state;
            }
        }

        // Type of external data coding.
        public enum Encoding
        {
            /// <summary>
            /// Only the decoders read this value. With aLaw or uLaw they return a tandem-adjusted
            /// companded code byte inside the Int16; with Linear they return sr &lt;&lt; 2.
            /// </summary>
            Linear = 0, // Linear PCM coding (no adjustment required) [default].
            uLaw = 1, // u-Law (4 kHz compatible) coding.
            aLaw = 2 // A-Law (4 kHz compatible) coding.
        }

        // Packing required by fixed block formats.
        public enum Packing
        {
            /// <summary>
            /// Only None is handled. Left or Right makes encode and decode throw
            /// NotImplementedException.
            /// </summary>
            None = 0, // use g726_pack_none for continuous bit-packing [RFC3551, default].
            Left = 1, // use g726_pack_left for left justified packing [AAL2-G726-32].
            Right = 2 // use g726_pack_right for right justified packing [T.38, I.365.1].
        }

        private Int32 m_rate;
        private Encoding m_ext_coding;
        /// <summary>
        /// Read only in update, where a value of 5 slows the b-coefficient leak from &gt;&gt; 8 to
        /// &gt;&gt; 9.
        /// </summary>
        private Int32 m_bits_per_sample;
        private Packing m_packing;
        private _State s;

        /// <summary>
        /// A rate other than 16000, 24000, 32000 or 40000 leaves 4 bits per sample here. In that
        /// case encode and decode throw NotSupportedException as soon as they have a sample to
        /// process.
        /// </summary>
        public xG726(Int32 bit_rate, Encoding ext_coding, Packing packing)
        {
            m_rate = bit_rate;
            m_ext_coding = ext_coding;
            m_packing = packing;
            s = _State.Create();
            switch (bit_rate)
            {
            case 16000:
                m_bits_per_sample = 2;
                break;
            case 24000:
                m_bits_per_sample = 3;
                break;
            case 32000:
                m_bits_per_sample = 4;
                break;
            case 40000:
                m_bits_per_sample = 5;
                break;
            default:
                m_bits_per_sample = 4;
                break;
            }

            return;
        }

        /// <summary>
        /// Writes len codes to g726_data, one per byte in the low bits, and returns len. Both
        /// arrays need at least len entries. When len is 0, the method returns 0 without checking
        /// the rate or the packing.
        /// </summary>
        public Int32 encode(Byte[] g726_data, Int16[] amp, Int32 len)
        {
            Int32 dst;
            Int32 i;

            dst = 0;
            for (i = 0; i < len; i += 1)
            {
                Byte result;
                Int16 sl;

                // The arithmetic shift gives the 14-bit range the predictor works in: 32767
                // becomes 8191 and -32768 becomes -8192.
                sl = (Int16)(amp[i] >> 2);
                switch (m_rate)
                {
                case 16000:
                    result = this._16_encoder(sl);
                    break;
                case 24000:
                    result = this._24_encoder(sl);
                    break;
                case 32000:
                    result = this._32_encoder(sl);
                    break;
                case 40000:
                    result = this._40_encoder(sl);
                    break;
                default:
                    throw new NotSupportedException();
                }

                switch (m_packing)
                {
                case Packing.None:
                    break;
                case Packing.Left:
                case Packing.Right:
                default:
                    throw new NotImplementedException();
                }

                // With Packing.None each code is stored unpacked in its own byte.
                g726_data[dst++] = result;
            }

            return dst;
        }

        /// <summary>
        /// Reads bytes codes from g726_data, writes one sample per code into amp and returns the
        /// sample count, so amp needs at least bytes entries. The packing test runs before the end
        /// test, so Left or Right throws even when bytes is 0.
        /// </summary>
        public Int32 decode(Int16[] amp, Byte[] g726_data, Int32 bytes)
        {
            Int32 dst;
            Int32 src;

            dst = 0;
            src = 0;
            while (true)
            {
                Byte sample;
                Int16 result;

                switch (m_packing)
                {
                case Packing.None:
                    break;
                case Packing.Left:
                case Packing.Right:
                default:
                    throw new NotImplementedException();
                }

                if (src >= bytes)
                {
                    break;
                }

                // Each rate decoder masks the byte to its own code width, so any bits above that
                // width are ignored.
                sample = (Byte)g726_data[src++];
                switch (m_rate)
                {
                case 16000:
                    result = this._16_decoder(sample);
                    break;
                case 24000:
                    result = this._24_decoder(sample);
                    break;
                case 32000:
                    result = this._32_decoder(sample);
                    break;
                case 40000:
                    result = this._40_decoder(sample);
                    break;
                default:
                    throw new NotSupportedException();
                }

                amp[dst++] = result;
            }

            return dst;
        }

        #region G192 Transcoder Helper Methods...

        /// <summary>
        /// Multiplies a predictor coefficient an by a history value srn held in the float form that
        /// update writes: the sign is the sign of the int, the exponent is in bits 6-9 and the
        /// mantissa in bits 0-5. an is normalized to a 6-bit mantissa and an exponent; the
        /// mantissas are multiplied with rounding, the exponents are added less 13, and the product
        /// is shifted into place, capped at 15 bits when shifted left. Example: an 4096 (anexp 7,
        /// anmant 32) with srn 360 (exponent 5, mantissa 40) gives wanexp -1 and wanmant (1280 +
        /// 48) &gt;&gt; 4 = 83, so the result is 41.
        /// </summary>
        private static Int32 fmult(Int32 an, Int32 srn)
        {
            Int32 anmag;
            Int16 anexp;
            Int32 anmant;
            Int32 wanexp;
            Int32 wanmant;
            Int32 retval;

            // A negative coefficient uses a 13-bit magnitude, and the sign is applied at the end
            // from an ^ srn.
            if (an < 0)
            {
                anmag = an;
                anmag *= -1;
                anmag = (Int32)(0x1FFF & anmag);
            }
            else
            {
                anmag = an;
            }

            anexp = (Int16)(top_bit(anmag) - 5);
            // A zero magnitude gives anexp -6 and mantissa 32. With srn 32, the stored zero, the
            // product is 0.
            if (anmag != 0)
            {
                anmant = anmag;
                if (anexp >= 0)
                {
                    anmant >>= anexp;
                }
                else
                {
                    anmant <<= -anexp;
                }
            }
            else
            {
                anmant = 32;
            }

            wanexp = anexp;
            wanexp += (srn >> 6) & 0xF;
            wanexp -= 13;
            wanmant = (anmant * (srn & 0x3F) + 0x30) >> 4;
            if (wanexp >= 0)
            {
                retval = (0x7FFF & (wanmant << wanexp));
            }
            else
            {
                retval = (wanmant >> -wanexp);
            }

            if ((an ^ srn) < 0)
            {
                retval *= -1;
            }

            return retval;
        }

        /// <summary>
        /// Sums the six products of b[i] &gt;&gt; 2 with the dq history and truncates the sum to 16
        /// bits. Callers use sezi &gt;&gt; 1 both inside se and in dqsez.
        /// </summary>
        private Int32 predictor_zero()
        {
            Int32 i;
            Int32 sezi;

            sezi = 0;
            for (i = 0; i < 6; ++i)
            {
                sezi += fmult(s.b[i] >> 2, s.dq[i]);
            }

            return (Int16)sezi;
        }

        /// <summary>
        /// Adds the two products of a[i] &gt;&gt; 2 with the stored sr history. Callers add this to
        /// sezi and halve the sum to get se.
        /// </summary>
        private Int32 predictor_pole()
        {
            return (fmult(s.a[1] >> 2, s.sr[1]) + fmult(s.a[0] >> 2, s.sr[0]));
        }

        /// <summary>
        /// Blends the fast factor yu with the slow factor yl &gt;&gt; 6, weighted by al = ap
        /// &gt;&gt; 2 (0..63 out of 64); an ap of 256 or more returns yu unchanged. Example: ap
        /// 128, yu 1000 and yl 34816 give y = 544 + (456 * 32) &gt;&gt; 6 = 772. For a negative
        /// difference, 63 is added before the shift, so that share rounds toward zero.
        /// </summary>
        private Int32 step_size()
        {
            Int32 y;
            Int32 dif;
            Int32 al;

            if (s.ap >= 256)
            {
                return s.yu;
            }
            else
            {
                y = s.yl >> 6;
                dif = s.yu - y;
                al = s.ap >> 2;
                if (dif > 0)
                {
                    y += (dif * al) >> 6;
                }
                else if (dif < 0)
                {
                    y += (dif * al + 0x3F) >> 6;
                }
                return y;
            }
        }

        /// <summary>
        /// Turns a difference d into a code in the log domain. exp is the position of the top set
        /// bit of |d|, mant is the 7 bits below it, and y &gt;&gt; 2 is subtracted to normalize. i
        /// is the index of the first threshold that dl falls below, or size if there is none.
        /// Example at 32 kbit/s with y 544: d 10 gives exp 3, mant 32 and dl 384 + 32 - 136 = 280,
        /// which is below 300 at i 4, so the code is 4; d -10 gives 15 - 4 = 11.
        /// </summary>
        private static Int32 quantize(Int32 d, Int32 y, Int32[] table, Int32 quantizer_states)
        {
            Int16 dqm;
            Int16 exp;
            Int16 mant;
            Int16 dl;
            Int16 dln;
            Int32 i;
            Int32 size;

            Int32 retValue;

            dqm = (Int16)Math.Abs(d);
            exp = (Int16)(top_bit(dqm >> 1) + 1);
            mant = (Int16)(((dqm << 7) >> exp) & 0x7F); // Fractional portion.
            dl = (Int16)(((exp << 7) + mant) - (y >> 2));
            dln = dl;

            // size equals the threshold count of each rate's qtab: 1, 3, 7 or 15 for 4, 7, 15 or
            // 31 states.
            size = (quantizer_states - 1) >> 1;
            for (i = 0; i < size; i += 1)
            {
                if (dln < table[i])
                {
                    break;
                }
            }

            // A negative d maps to 2 * size + 1 - i, which puts the sign in the top code bit. With
            // an odd state count, a non-negative d at i 0 becomes quantizer_states itself. So at
            // 32 kbit/s, d 0 gives 15, the same code as a small negative d.
            if (d < 0)
            {
                retValue = (Int16)(((size << 1) + 1) - i);
            }
            else if (i == 0 && ((quantizer_states & 1) == 1))
            {
                retValue = (Int16)quantizer_states;
            }
            else
            {
                retValue = (Int16)i;
            }
            return retValue;
        }

        /// <summary>
        /// Inverse of quantize: converts a log-domain table value plus y &gt;&gt; 2 back to a
        /// linear magnitude. Example: dqln 373, y 544 gives dl 509, dex 3, dqt 253, dq = 32384
        /// &gt;&gt; 11 = 15. A negative result is the magnitude minus 0x8000 (sign and magnitude),
        /// which callers read back with &amp; 0x3FFF or &amp; 0x7FFF.
        /// </summary>
        private static Int32 reconstruct(Int32 sign, Int32 dqln, Int32 y)
        {
            Int16 dl;
            Int16 dex;
            Int16 dqt;
            Int32 dq;

            dl = (Int16)(dqln + (y >> 2)); // ADDA
            // A log value below zero is too small to represent. The result is 0, or -32768 for a
            // negative sign, whose magnitude bits read back as 0.
            if (dl < 0)
            {
                if (sign == 0)
                {
                    return 0;
                }
                else
                {
                    return -32768;
                }
            }
            dex = (Int16)((dl >> 7) & 15);
            dqt = (Int16)(128 + (dl & 127));
            dq = (Int16)((dqt << 7) >> (14 - dex));
            if (sign == 0)
            {
                return dq;
            }
            else
            {
                return dq - 0x8000;
            }
        }

        /// <summary>
        /// Adapts the whole state from one sample, in this order: transition test, scale factors yu
        /// and yl, pole and zero coefficients, dq and sr histories, sign history, tone flag td, fi
        /// averages and speed control ap. wi and fi are the code's witab and fitab entries, dq
        /// comes from reconstruct, sr is the rebuilt sample, and dqsez is dq plus half the
        /// zero-section estimate.
        /// </summary>
        private void update(Int32 y, Int32 wi, Int32 fi, Int32 dq, Int32 sr, Int32 dqsez)
        {
            Int32 local_a;
            Int32 pk0;

            Int32 mag, exp;
            Int32 tr;
            Int32 a2p = 0;
            Int32 a1ul;
            Int32 pks1;
            Int32 fa1;
            Int32 g, g2;
            Int32 thr1;
            Int32 thr2;
            Int32 dq0;
            Int32 dqmag;
            Int16 dql;
            Int32 dml, dms;

            // pk0 is the sign of dqsez, 1 when negative.
            pk0 = (dqsez < 0) ? 1 : 0;

            // mag strips the sign from the sign-and-magnitude form of dq.
            mag = (Int16)(dq & 0x7FFF);

            // thr1 is built from the exponent g and the 5-bit mantissa g2 of yl, capped at 0x7C00
            // once g passes 9; thr2 is three quarters of thr1. Example: yl 34816 gives g 1 and g2
            // 2, so thr1 is 34 << 1 = 68 and thr2 is (68 + 34) >> 1 = 51.
            g = (Int16)(s.yl >> 15);
            g2 = (Int16)((s.yl >> 10) & 0x1F);
            if (g > 9)
            {
                thr1 = 0x7C00;
            }
            else
            {
                thr1 = 32;
                thr1 += g2;
                thr1 <<= g;
            }
            thr2 = thr1;
            thr2 += thr1 >> 1;
            thr2 >>= 1;

            // A transition requires both td set by the previous sample and a magnitude above thr2.
            if (s.td == 0)
            {
                tr = 0;
            }
            else if (mag <= thr2)
            {
                tr = 0;
            }
            else
            {
                tr = 1;
            }

            // yu moves a 32nd of the way from y toward wi and is clamped to 544..5120. Example: y
            // 544 and wi 35904 give 544 + 35360 >> 5 = 1649; wi -384 gives 515, which is raised to
            // 544.
            s.yu = (Int16)(y + ((wi - y) >> 5));

            if (s.yu < 544)
            {
                s.yu = 544;
            }
            else if (s.yu > 5120)
            {
                s.yu = 5120;
            }

            // yl moves a 64th of the way toward 64 * yu. At yl 34816 with yu 544 it stays where it
            // is.
            s.yl += s.yu + ((-s.yl) >> 6);

            // A transition clears all eight predictor coefficients. a2p then stays 0, so td ends
            // at 0.
            if (tr != 0)
            {
                s.a[0] = s.a[1] = 0;
                s.b[0] = s.b[1] = s.b[2] = s.b[3] = s.b[4] = s.b[5] = 0;
            }
            else
            {
                // a2 leaks by 1/128 each sample. pks1 is 0 when dqsez has the same sign as on the
                // previous sample.
                pks1 = pk0 ^ s.pk[0];
                a2p = (Int32)(s.a[1]);
                a2p -= (s.a[1] >> 7);

                // When dqsez is 0, a2 only leaks; the sign terms below apply only to a nonzero
                // dqsez.
                if (dqsez != 0)
                {
                    if (pks1 == 0)
                    {
                        fa1 = (Int32)s.a[0];
                        fa1 *= -1;
                    }
                    else
                    {
                        fa1 = (Int32)(s.a[0]);
                    }

                    // The a1 term, negated when the signs agree, adds a 32nd of a1, but no less
                    // than -0x100 and no more than 0xFF.
                    if (fa1 < -8191)
                    {
                        a2p -= 0x100;
                    }
                    else if (fa1 > 8191)
                    {
                        a2p += 0xFF;
                    }
                    else
                    {
                        a2p += fa1 >> 5;
                    }

                    // This compares with the sign from two samples back: a change subtracts 0x80
                    // and no change adds it. Either way a2 is held within -12288..12288, and each
                    // branch tests the limit before taking the step.
                    if ((pk0 ^ s.pk[1]) != 0)
                    {
                        if (a2p <= -12160)
                        {
                            a2p = -12288;
                        }
                        else if (a2p >= 12416)
                        {
                            a2p = 12288;
                        }
                        else
                        {
                            a2p -= 0x80;
                        }
                    }
                    else if (a2p <= -12416)
                    {
                        a2p = -12288;
                    }
                    else if (a2p >= 12160)
                    {
                        a2p = 12288;
                    }
                    else
                    {
                        a2p += 0x80;
                    }
                }

                s.a[1] = a2p;
                // a1 leaks by 1/256, then gains 192 when dqsez keeps its sign and loses 192 when
                // the sign flips.
                s.a[0] -= s.a[0] >> 8;
                if (dqsez != 0)
                {
                    if (pks1 == 0)
                    {
                        s.a[0] += 192;
                    }
                    else
                    {
                        s.a[0] -= 192;
                    }
                }

                // a1 is bounded by 15360 - a2 in both directions, so the bound tightens as a2
                // rises: a2 12288 leaves a1 within ±3072.
                a1ul = (Int32)(15360 - a2p);
                if (s.a[0] < -a1ul)
                {
                    a1ul *= -1;
                    s.a[0] = a1ul;
                }
                else if (s.a[0] > a1ul)
                {
                    s.a[0] = a1ul;
                }

                // Each zero coefficient first leaks, by 1/512 at 5 bits per sample and by 1/256
                // otherwise. Then, when dq is nonzero, it gains 128 if the sign of dq matches the
                // matching history entry and loses 128 otherwise.
                for (local_a = 0; local_a < 6; local_a += 1)
                {
                    Int32 foo0 = s.b[local_a];
                    if (m_bits_per_sample == 5)
                    {
                        foo0 >>= 9;
                    }
                    else
                    {
                        foo0 >>= 8;
                    }

                    s.b[local_a] -= foo0;

                    dq0 = (Int32)(dq & 0x7FFF);

                    if (dq0 != 0)
                    {
                        // The XOR of two ints is negative only when their signs differ. Both dq
                        // and the stored history carry the sign in the sign of the int, including
                        // a negative zero.
                        if ((dq ^ s.dq[local_a]) >= 0)
                        {
                            s.b[local_a] += 128;
                        }
                        else
                        {
                            s.b[local_a] -= 128;
                        }
                    }
                }
            }

            // Shifts the history one place before dq is stored at index 0. The six entries pair
            // with the six b coefficients.
            for (local_a = 5; local_a > 0; local_a -= 1)
            {
                s.dq[local_a] = s.dq[local_a - 1];
            }

            // Stores dq in the compact float form: the exponent (top bit + 1) goes in bits 6-9,
            // the mantissa is the magnitude scaled to 6 bits, and 0x400 is subtracted if dq is
            // negative. Example: magnitude 15 gives exponent 4 and mantissa 60, so 316, or -708
            // when negative. Zero is stored as 32, or 32 - 0x400 for a negative zero.
            if (mag == 0)
            {
                if (dq >= 0)
                {
                    s.dq[0] = 32;
                }
                else
                {
                    s.dq[0] = 32 - 0x400;
                }
            }
            else
            {
                exp = (Int16)(top_bit(mag) + 1);
                dqmag = mag;
                dqmag <<= 6;
                dqmag >>= exp;
                exp <<= 6;
                dqmag = (Int32)(exp + dqmag);
                if (dq < 0)
                {
                    dqmag -= 0x400;
                }
                s.dq[0] = dqmag;
            }

            // The same float encoding for sr, shifting the previous value to sr[1]. -32768 is
            // stored as a negative zero, 32 - 0x400.
            s.sr[1] = s.sr[0];
            if (sr == 0)
            {
                s.sr[0] = 32;
            }
            else if (sr > 0)
            {
                exp = (Int16)(top_bit(sr) + 1);
                dqmag = (Int16)sr;
                dqmag <<= 6;
                dqmag >>= exp;
                exp <<= 6;
                dqmag = (Int32)(exp + dqmag);
                s.sr[0] = dqmag;
            }
            else if (sr > -32768)
            {
                mag = (Int16)sr;
                mag *= -1;
                exp = (Int16)(top_bit(mag) + 1);
                mag <<= 6;
                mag >>= exp;
                exp <<= 6;
                dqmag = 0;
                dqmag += exp;
                dqmag += mag;
                dqmag -= 0x400;
                s.sr[0] = dqmag;
            }
            else
            {
                s.sr[0] = 32 - 0x400;
            }

            // pk[0] becomes the sign of this sample, and the old value moves to pk[1] for the next
            // a2 update.
            s.pk[1] = s.pk[0];
            s.pk[0] = pk0;

            // td is raised only when there is no transition and a2 is below -11776. It is read by
            // the next call's transition test and by the ap rule below.
            if (tr != 0)
            {
                s.td = 0;
            }
            else if (a2p < -11776)
            {
                s.td = 1;
            }
            else
            {
                s.td = 0;
            }

            // dms moves a 32nd of the way toward fi, and dml a 128th of the way toward 4 * fi.
            // Example from zero with fi 0xE00 (3584): dms gains 112, and dml gains 14336 >> 7 =
            // 112.
            dql = (Int16)fi;
            dml = (Int32)dql;
            dml -= s.dms;
            dml >>= 5;
            s.dms += dml;

            dml = (Int32)s.dml;
            dms = (Int32)dql;
            dms <<= 2;
            dms -= dml;
            dms >>= 7;
            s.dml += dms;

            // ap jumps to 256 on a transition. It rises a sixteenth of the way toward 512 when y
            // is below 1536, when td is set, or when the two averages differ by at least an eighth
            // of dml; otherwise it decays a sixteenth toward 0. Example: ap 0 rising gives 32, and
            // ap 256 decaying gives 240.
            if (tr != 0)
            {
                s.ap = 256;
            }
            else if (y < 1536)
            {
                s.ap = (Int32)(s.ap + ((0x200 - s.ap) >> 4));
            }
            else if (s.td == 1)
            {
                s.ap = (Int32)(s.ap + ((0x200 - s.ap) >> 4));
            }
            else if (Math.Abs((s.dms << 2) - s.dml) >= ((s.dml) >> 3))
            {
                s.ap = (Int32)(s.ap + ((0x200 - s.ap) >> 4));
            }
            else
            {
                s.ap += ((-s.ap) >> 4);
            }
        }

        /// <summary>
        /// Used by the decoders for A-law output. It re-encodes sr to an A-law byte sp, expands sp
        /// back, and re-quantizes its difference from se with the same y and thresholds. If that
        /// reproduces the received code i, sp is returned; otherwise sp is moved one code step. The
        /// Int16 returned is the code byte, not a linear sample.
        /// </summary>
        private static Int16 tandem_adjust_alaw(Int32 sr, Int32 se, Int32 y, Int32 i, Int32 sign, Int32[] qtab,
            Int32 quantizer_states)
        {
            Byte sp;
            Int32 dx;
            Int32 id;
            Byte sd;

            Int16 sdl;

            // A value at or below -32768 is replaced by -1 before companding.
            if (sr <= -32768)
            {
                sr = -1;
            }

            // Example: sr 101 gives (50) << 3 = 400, with the lowest bit cleared before the
            // scaling.
            sp = linear_to_alaw((Int16)((sr >> 1) << 3));
            dx = (alaw_to_linear(sp) >> 2) - se;
            id = quantize(dx, y, qtab, quantizer_states);
            if (id == i)
            {
                return sp;
            }
            else
            {
                // The comparison is made after XOR with the sign bit, which orders the codes by
                // signed difference, and it picks the branch by whether sp re-quantized above i.
                // Each branch moves sp by one after XOR with 0x55. At the listed end codes, sp is
                // either held or switched to the code of the other sign.
                if ((id ^ sign) > (i ^ sign))
                {
                    if ((sp & 0x80) == 0x80)
                    {
                        if (sp == 0xD5)
                        {
                            sd = 0x55;
                        }
                        else
                        {
                            sd = (Byte)((((sp ^ 0x55) - 1) ^ 0x55));
                        }
                    }
                    else
                    {
                        if (sp == 0x2A)
                        {
                            sd = 0x2A;
                        }
                        else
                        {
                            sd = (Byte)((((sp ^ 0x55) + 1) ^ 0x55));
                        }
                    }
                }
                else
                {
                    if ((sp & 0x80) == 0x80)
                    {
                        if (sp == 0xAA)
                        {
                            sd = 0xAA;
                        }
                        else
                        {
                            sd = (Byte)((((sp ^ 0x55) + 1) ^ 0x55));
                        }
                    }
                    else
                    {
                        if (sp == 0x55)
                        {
                            sd = 0xD5;
                        }
                        else
                        {
                            sd = (Byte)((((sp ^ 0x55) - 1) ^ 0x55));
                        }
                    }
                }

                sdl = (Int16)sd;
                return sdl;
            }
        }

        /// <summary>
        /// The u-law counterpart of tandem_adjust_alaw. sr &lt;&lt; 2 is companded, with a value at
        /// or below -32768 first set to 0, and sp is moved by a plain ±1 with its own end codes.
        /// </summary>
        private static Int16 tandem_adjust_ulaw(Int32 sr, Int32 se, Int32 y, Int32 i, Int32 sign, Int32[] qtab,
            Int32 quantizer_states)
        {
            Byte sp;
            Int32 dx;
            Int32 id;
            Byte sd;

            Int16 sdl;

            if (sr <= -32768)
            {
                sr = 0;
            }

            sp = linear_to_ulaw((Int16)(sr << 2));
            dx = (ulaw_to_linear(sp) >> 2) - se;
            id = quantize(dx, y, qtab, quantizer_states);
            if (id == i)
            {
                return sp;
            }
            else
            {
                if ((id ^ sign) > (i ^ sign))
                {
                    if ((sp & 0x80) == 0x80)
                    {
                        if (sp == 0xFF)
                        {
                            sd = 0x7E;
                        }
                        else
                        {
                            sd = (Byte)(sp + 1);
                        }
                    }
                    else
                    {
                        if (sp == 0x00)
                        {
                            sd = 0x00;
                        }
                        else
                        {
                            sd = (Byte)(sp - 1);
                        }
                    }
                }
                else
                {
                    if ((sp & 0x80) == 0x80)
                    {
                        if (sp == 0x80)
                        {
                            sd = 0x80;
                        }
                        else
                        {
                            sd = (Byte)(sp - 1);
                        }
                    }
                    else
                    {
                        if (sp == 0x7F)
                        {
                            sd = 0xFE;
                        }
                        else
                        {
                            sd = (Byte)(sp + 1);
                        }
                    }
                }

                sdl = (Int16)sd;
                return sdl;
            }
        }

        /// <summary>
        /// (UInt16) reinterprets the sample bits, so negative samples index 32768..65535 of
        /// G711Utility.L2AFull.
        /// </summary>
        private static Byte linear_to_alaw(Int16 s)
        {
            Int32 index;
            Byte retVal;

            index = (UInt16)s;
            retVal = G711Utility.L2AFull[index];
            return retVal;
        }

        private static Int16 alaw_to_linear(Byte s)
        {
            Int32 index;
            Int16 retVal;

            index = (Int32)s;
            retVal = G711Utility.A2L[index];
            return retVal;
        }

        /// <summary>
        /// Uses the same indexing as linear_to_alaw, into G711Utility.L2U.
        /// </summary>
        private static Byte linear_to_ulaw(Int16 s)
        {
            Int32 index;
            Byte retVal;

            index = (UInt16)s;
            retVal = G711Utility.L2U[index];
            return retVal;
        }

        private static Int16 ulaw_to_linear(Byte s)
        {
            Int32 index;
            Int16 retVal;

            index = (Int32)s;
            retVal = G711Utility.U2L[index];
            return retVal;
        }

        #endregion

        #region Static (Read-Only) Data...

        // 16Kbps lookup tables...

        private static readonly Int32[] ms_16_dqlntab = { 116, 365, 365, 116 };
        /// <summary>
        /// Each rate's tables are indexed by code. dqlntab holds the log magnitude passed to
        /// reconstruct, witab the target update moves yu toward, and fitab the value update
        /// averages into dms and dml. Each table is symmetric, so code c and its sign-flipped
        /// partner (last index minus c) share an entry.
        /// </summary>
        private static readonly Int32[] ms_16_witab = { -704, 14048, 14048, -704 };
        private static readonly Int32[] ms_16_fitab = { 0, 0xE00, 0xE00, 0 };
        /// <summary>
        /// qtab holds the ascending decision thresholds that quantize walks, (states - 1) &gt;&gt;
        /// 1 of them: 1 here for 4 states, 3 at 24 kbit/s, 7 at 32 and 15 at 40.
        /// </summary>
        private static readonly Int32[] ms_16_qtab = { 261 };

        // 24Kbps lookup tables...

        private static readonly Int32[] ms_24_dqlntab = { -2048, 135, 273, 373, 373, 273, 135, -2048 };
        private static readonly Int32[] ms_24_witab = { -128, 960, 4384, 18624, 18624, 4384, 960, -128 };
        private static readonly Int32[] ms_24_fitab = { 0, 0x200, 0x400, 0xE00, 0xE00, 0x400, 0x200, 0 };
        private static readonly Int32[] ms_24_qtab = { 8, 218, 331 };

        // 32Kbps lookup tables...

        private static readonly Int32[] ms_32_dqlntab = { -2048, 4, 135, 213, 273, 323, 373, 425, 425, 373, 323, 273,
            213, 135, 4, -2048
        };

        private static readonly Int32[] ms_32_witab = { -384, 576, 1312, 2048, 3584, 6336, 11360, 35904, 35904, 11360,
            6336, 3584, 2048, 1312, 576, -384
        };

        private static readonly Int32[] ms_32_fitab = { 0, 0, 0, 512, 512, 512, 1536, 0xE00, 0xE00, 1536, 512, 512,
            512, 0, 0, 0
        };

        private static readonly Int32[] ms_32_qtab = { -124, 80, 178, 246, 300, 349, 400 };
        // 40Kbps lookup tables...

        private static readonly Int32[] ms_40_dqlntab = { -2048, -66, 28, 104, 169, 224, 274, 318, 358, 395, 429,
            459, 488, 514, 539, 566, 566, 539, 514, 488, 459, 429, 395, 358, 318,
            274, 224, 169, 104, 28, -66, -2048
        };

        private static readonly Int32[] ms_40_witab = { 448, 448, 768, 1248, 1280, 1312, 1856, 3200, 4512, 5728,
            7008, 8960, 11456, 14080, 16928, 22272, 22272, 16928, 14080, 11456,
            8960, 7008, 5728, 4512, 3200, 1856, 1312, 1280, 1248, 768, 448, 448
        };

        private static readonly Int32[] ms_40_fitab = { 0, 0, 0, 0, 0, 0x200, 0x200, 0x200, 0x200, 0x200, 0x400,
            0x600, 0x800, 0xA00, 0xC00, 0xC00, 0xC00, 0xC00, 0xA00, 0x800, 0x600,
            0x400, 0x200, 0x200, 0x200, 0x200, 0x200, 0, 0, 0, 0, 0
        };

        private static readonly Int32[] ms_40_qtab = { -122, -16, 68, 139, 198, 250, 298, 339, 378, 413, 445, 475,
            502, 528, 553
        };
        #endregion

        #region Helper Methods...

        /// <summary>
        /// Returns the index of the highest set bit, or -1 for 0. A negative Int32 is read as its
        /// unsigned bits and gives 31.
        /// </summary>
        private static Int32 top_bit(Int32 bits)
        {
            return top_bit((UInt32)bits);
        }

        /// <summary>
        /// A binary search over bit positions. Each mask keeps the upper half of the remaining
        /// candidates when any bit there is set, and adds that half's width. Example: 80 (0x50)
        /// fails the 16 and 8 steps, passes 0xF0F0F0F0 (+4, leaving 0x50) and 0xCCCCCCCC (+2,
        /// leaving 0x40), and fails 0xAAAAAAAA, giving 6.
        /// </summary>
        private static Int32 top_bit(UInt32 bits)
        {
            Int32 i;

            if (bits == 0)
            {
                return (-1);
            }

            i = 0;
            if ((bits & 0xFFFF0000) != 0)
            {
                bits &= 0xFFFF0000;
                i += 16;
            }

            if ((bits & 0xFF00FF00) != 0)
            {
                bits &= 0xFF00FF00;
                i += 8;
            }

            if ((bits & 0xF0F0F0F0) != 0)
            {
                bits &= 0xF0F0F0F0;
                i += 4;
            }

            if ((bits & 0xCCCCCCCC) != 0)
            {
                bits &= 0xCCCCCCCC;
                i += 2;
            }

            if ((bits & 0xAAAAAAAA) != 0)
            {
                bits &= 0xAAAAAAAA;
                i++;
            }
            return i;
        }

        /// <summary>
        /// One encoding step at 16 kbit/s. se is half the combined predictions; the difference
        /// between the 14-bit input and se is quantized to a 2-bit code with the current y and
        /// reconstructed to dq. update then runs with the rebuilt sample before the code is
        /// returned. The other encoders follow the same steps with their own tables and sign bit.
        /// </summary>
        private Byte _16_encoder(Int16 amp)
        {
            Int16 sezi;
            Int16 se;
            Int16 d;
            Int32 y;
            Int16 sr;
            Int16 dqsez;

            Int16 i;
            Int16 dq;

            sezi = (Int16)this.predictor_zero();
            se = (Int16)((Int16)(sezi + this.predictor_pole()) >> 1);
            d = (Int16)(amp - se);
            y = this.step_size();
            i = (Int16)quantize(d, y, ms_16_qtab, 4);
            // Bit 1 of the 2-bit code is the sign, because quantize places negative codes at 3 -
            // i.
            dq = (Int16)reconstruct(i & 2, ms_16_dqlntab[i], y);
            // sr adds dq to se, or subtracts its magnitude when dq is negative. dqsez is then dq
            // plus half the zero-section estimate, and its sign drives the pole adaptation.
            sr = (Int16)((dq < 0) ? se - (dq & 0x3FFF) : se + dq);
            dqsez = (Int16)(sr + (sezi >> 1) - se);

            this.update(y, ms_16_witab[i], ms_16_fitab[i], dq, sr, dqsez);

            return (Byte)i;
        }

        /// <summary>
        /// Mirrors _16_encoder without quantize: the masked code selects the table entries
        /// directly, so the same update keeps the decoder state equal to the encoder's.
        /// </summary>
        private Int16 _16_decoder(Byte code)
        {
            Int32 sezi;
            Int32 se;
            Int32 sei;
            Int32 dq;
            Int32 sr;
            Int32 dqsez;
            Int32 y;

            code &= 0x03;
            sezi = this.predictor_zero();
            sei = (Int16)(sezi + this.predictor_pole());
            y = this.step_size();
            dq = reconstruct(code & 2, ms_16_dqlntab[code], y);
            se = (Int32)(sei >> 1);
            sr = (Int16)((dq < 0) ? se - (dq & 0x3FFF) : se + dq);
            dqsez = (Int16)(sr + (sezi >> 1) - se);
            this.update(y, ms_16_witab[code], ms_16_fitab[code], dq, sr, dqsez);

            if (m_ext_coding == Encoding.aLaw)
            {
                return tandem_adjust_alaw(sr, se, y, code, 2, ms_16_qtab, 4);
            }
            else if (m_ext_coding == Encoding.uLaw)
            {
                return tandem_adjust_ulaw(sr, se, y, code, 2, ms_16_qtab, 4);
            }
            else
            {
                // Linear output scales the rebuilt sample up by 4, undoing the encoder's >> 2.
                return (Int16)(sr << 2);
            }
        }

        private Byte _24_encoder(Int16 amp)
        {
            Int16 sezi;
            Int16 se;
            Int16 d;
            Int32 y;
            Int16 sr;
            Int16 dqsez;

            Int16 i;
            Int16 dq;

            sezi = (Int16)this.predictor_zero();
            se = (Int16)((Int16)(sezi + this.predictor_pole()) >> 1);
            d = (Int16)(amp - se);
            y = this.step_size();
            // With 7 states, codes 0-3 are positive and 4-7 are negative (7 - i), so bit 2 is the
            // sign.
            i = (Int16)quantize(d, y, ms_24_qtab, 7);
            dq = (Int16)reconstruct(i & 4, ms_24_dqlntab[i], y);
            sr = (Int16)((dq < 0) ? se - (dq & 0x3FFF) : se + dq);
            dqsez = (Int16)(sr + (sezi >> 1) - se);

            this.update(y, ms_24_witab[i], ms_24_fitab[i], dq, sr, dqsez);

            return (Byte)i;
        }

        private Int16 _24_decoder(Byte code)
        {
            Int32 sezi;
            Int32 se;
            Int32 sei;
            Int32 dq;
            Int32 sr;
            Int32 dqsez;
            Int32 y;

            // Only the low 3 bits are kept, selecting one of the 8 table entries.
            code &= 0x07;
            sezi = this.predictor_zero();
            sei = (Int16)(sezi + this.predictor_pole());
            y = this.step_size();
            dq = reconstruct(code & 4, ms_24_dqlntab[code], y);
            se = (Int32)(sei >> 1);
            sr = (Int16)((dq < 0) ? se - (dq & 0x3FFF) : se + dq);
            dqsez = (Int16)((sr + (sezi >> 1)) - se);
            this.update(y, ms_24_witab[code], ms_24_fitab[code], dq, sr, dqsez);

            if (m_ext_coding == Encoding.aLaw)
            {
                return tandem_adjust_alaw(sr, se, y, code, 4, ms_24_qtab, 7);
            }
            else if (m_ext_coding == Encoding.uLaw)
            {
                return tandem_adjust_ulaw(sr, se, y, code, 4, ms_24_qtab, 7);
            }
            else
            {
                return (Int16)(sr << 2);
            }
        }

        /// <summary>
        /// Follows the same steps as the other encoders, but with every intermediate in Int32, so
        /// se, sr and dqsez are not truncated to 16 bits here.
        /// </summary>
        private Byte _32_encoder(Int16 amp)
        {
            Int32 sezi;
            Int32 se;
            Int32 d;
            Int32 y;
            Int32 sr;
            Int32 dqsez;

            Int16 i;
            Int32 dq;

            Int32 temp;

            sezi = (Int32)this.predictor_zero();
            temp = sezi + this.predictor_pole();
            temp >>= 1;
            se = temp;

            d = (Int32)(amp - se);
            y = this.step_size();
            // With 15 states, codes 8-15 are negative (15 - i), and bit 3 is the sign.
            i = (Int16)quantize(d, y, ms_32_qtab, 15);
            dq = (Int32)reconstruct(i & 8, ms_32_dqlntab[i], y);
            sr = se;
            if (dq < 0)
            {
                temp = dq;
                temp &= 0x3FFF;
                sr -= temp;
            }
            else
            {
                sr += dq;
            }

            dqsez = sr;
            temp = sezi;
            temp >>= 1;
            dqsez += temp;
            dqsez -= se;
            this.update(y, ms_32_witab[i], ms_32_fitab[i], dq, sr, dqsez);

            return (Byte)i;
        }

        private Int16 _32_decoder(Byte code)
        {
            Int32 sezi;
            Int32 se;
            Int32 sei;
            Int32 sr;
            Int32 dq;
            Int32 dqsez;
            Int32 y;

            // Only the low 4 bits are kept, so any byte selects one of the 16 table entries.
            code &= 0x0F;
            sezi = this.predictor_zero();
            sei = (Int16)(sezi + this.predictor_pole());
            y = this.step_size();
            dq = reconstruct(code & 8, ms_32_dqlntab[code], y);
            se = (Int32)(sei >> 1);

            sr = se;
            if (dq < 0)
            {
                sr -= (dq & 0x3FFF);
            }
            else
            {
                sr += dq;
            }

            dqsez = sr;
            dqsez += (Int32)(sezi >> 1);
            dqsez -= se;

            this.update(y, ms_32_witab[code], ms_32_fitab[code], dq, sr, dqsez);

            if (m_ext_coding == Encoding.aLaw)
            {
                return tandem_adjust_alaw(sr, se, y, code, 8, ms_32_qtab, 15);
            }
            else if (m_ext_coding == Encoding.uLaw)
            {
                return tandem_adjust_ulaw(sr, se, y, code, 8, ms_32_qtab, 15);
            }
            else
            {
                return (Int16)(sr << 2);
            }
        }

        private Byte _40_encoder(Int16 amp)
        {
            Int16 sezi;
            Int16 se;
            Int16 d;
            Int32 y;
            Int16 sr;
            Int16 dqsez;

            Int16 i;
            Int16 dq;

            sezi = (Int16)this.predictor_zero();
            se = (Int16)((Int16)(sezi + this.predictor_pole()) >> 1);
            d = (Int16)(amp - se);
            y = this.step_size();
            // With 31 states, codes 16-31 are negative (31 - i), and bit 4 is the sign.
            i = (Int16)quantize(d, y, ms_40_qtab, 31);
            dq = (Int16)reconstruct(i & 16, ms_40_dqlntab[i], y);
            // The wider 0x7FFF mask recovers the magnitude here, in place of 0x3FFF.
            sr = (Int16)((dq < 0) ? se - (dq & 0x7FFF) : se + dq);
            dqsez = (Int16)(sr + (sezi >> 1) - se);

            this.update(y, ms_40_witab[i], ms_40_fitab[i], dq, sr, dqsez);

            return (Byte)i;
        }

        private Int16 _40_decoder(Byte code)
        {
            Int32 sezi;
            Int32 se;
            Int32 sei;
            Int32 dq;
            Int32 sr;
            Int32 dqsez;
            Int32 y;

            // Only the low 5 bits are kept, selecting one of the 32 table entries; bit 4 (value
            // 16) is the sign.
            code &= 0x1F;
            sezi = this.predictor_zero();
            sei = (Int16)(sezi + this.predictor_pole());
            y = this.step_size();
            dq = reconstruct(code & 16, ms_40_dqlntab[code], y);
            se = (Int32)(sei >> 1);
            sr = (Int16)((dq < 0) ? se - (dq & 0x7FFF) : se + dq);
            dqsez = (Int16)((sr + (sezi >> 1)) - se);
            this.update(y, ms_40_witab[code], ms_40_fitab[code], dq, sr, dqsez);

            if (m_ext_coding == Encoding.aLaw)
            {
                return tandem_adjust_alaw(sr, se, y, code, 16, ms_40_qtab, 31);
            }
            else if (m_ext_coding == Encoding.uLaw)
            {
                return tandem_adjust_ulaw(sr, se, y, code, 16, ms_40_qtab, 31);
            }
            else
            {
                return (Int16)(sr << 2);
            }
        }
        #endregion
    }
}
