using System;

namespace Welnolin.Media
{
    /// <summary>
    /// PCM helpers shared by the jitter buffers and the platform's devices. Samples are
    /// little-endian; 8-bit samples are unsigned around 128, 16- and 32-bit ones signed, 32-bit
    /// ones IEEE floats when isFloat is set.
    /// </summary>
    public static class MediaUtility
    {
        public static MediaJitterBuffer CreatePlaybackJitterBuffer(int sampleRate, int bitsPerSample, int channels)
        {
            return new MediaPlaybackJitterBuffer(sampleRate, bitsPerSample, channels);
        }

        /// <summary>
        /// Multiplies every sample in place by volume, clipping integer samples to their range.
        /// Unsupported widths are left as they are.
        /// </summary>
        public static void ApplyVolume(byte[] buffer, int offset, int count, int bytesPerSample, bool isFloat, float volume)
        {
            for (int i = offset, end = offset + count - bytesPerSample; i <= end; i += bytesPerSample)
            {
                switch (bytesPerSample)
                {
                    case 1:
                        buffer[i] = (byte)(Clip((buffer[i] - 128) * volume, sbyte.MinValue, sbyte.MaxValue) + 128);
                        break;

                    case 2:
                        var s = (short)Clip(BitConverter.ToInt16(buffer, i) * volume, short.MinValue, short.MaxValue);
                        buffer[i] = (byte)s;
                        buffer[i + 1] = (byte)(s >> 8);
                        break;

                    case 4:
                        var bytes = isFloat
                            ? BitConverter.GetBytes(BitConverter.ToSingle(buffer, i) * volume)
                            : BitConverter.GetBytes((int)Clip(BitConverter.ToInt32(buffer, i) * (double)volume, int.MinValue, int.MaxValue));
                        Buffer.BlockCopy(bytes, 0, buffer, i, 4);
                        break;

                    default:
                        return;
                }
            }
        }

        /// <summary>
        /// Largest absolute sample as a fraction of full scale (0 to 1); 0 for unsupported widths.
        /// </summary>
        public static double GetPeak(byte[] buffer, int offset, int count, int bytesPerSample, bool isFloat)
        {
            double peak = 0;
            for (int i = offset, end = offset + count - bytesPerSample; i <= end; i += bytesPerSample)
            {
                double v;
                switch (bytesPerSample)
                {
                    case 1: v = (buffer[i] - 128) / 128.0; break;
                    case 2: v = BitConverter.ToInt16(buffer, i) / 32768.0; break;
                    case 4: v = isFloat ? BitConverter.ToSingle(buffer, i) : BitConverter.ToInt32(buffer, i) / 2147483648.0; break;
                    default: return 0;
                }

                peak = Math.Max(peak, Math.Abs(v));
            }

            return Math.Min(peak, 1);
        }

        static double Clip(double value, double min, double max)
        {
            return value < min ? min : (value > max ? max : value);
        }
    }
}
