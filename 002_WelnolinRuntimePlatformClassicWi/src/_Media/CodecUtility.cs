using System;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Media
{
    /// <summary>
    /// Sample arithmetic on interleaved PCM.
    /// </summary>
    internal static class CodecUtility
    {
        /// <summary>
        /// Mixes source into target, sample by sample over the shorter of the two, clipping at the
        /// limits of the sample size; 8-bit samples are unsigned, 16- and 32-bit signed.
        /// </summary>
        public static void Multiplex(ArraySegment<byte> source, ArraySegment<byte> target, int bitsPerSample, int channels)
        {
            Constraints.PositiveInteger(channels, nameof(channels));

            byte[] s = source.Array, t = target.Array;
            // count is in bytes. A trailing partial sample is left unchanged.
            var count = Math.Min(source.Count, target.Count);
            switch (bitsPerSample)
            {
                case 8:
                    for (int i = 0; i < count; i++)
                        t[target.Offset + i] = (byte)Math.Max(0, Math.Min(255, s[source.Offset + i] + t[target.Offset + i] - 128));
                    break;

                case 16:
                    for (int i = 0; i + 1 < count; i += 2)
                    {
                        // Two shorts can't overflow an int: 30000 + 10000 = 40000, which clips to
                        // 32767.
                        var sum = BitConverter.ToInt16(s, source.Offset + i) + BitConverter.ToInt16(t, target.Offset + i);
                        var v = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, sum));
                        // Written low byte first.
                        t[target.Offset + i] = (byte)v;
                        t[target.Offset + i + 1] = (byte)(v >> 8);
                    }
                    break;

                case 32:
                    for (int i = 0; i + 3 < count; i += 4)
                    {
                        // Widened to long, so the sum can't wrap before clipping.
                        var sum = (long)BitConverter.ToInt32(s, source.Offset + i) + BitConverter.ToInt32(t, target.Offset + i);
                        Buffer.BlockCopy(BitConverter.GetBytes((int)Math.Max(int.MinValue, Math.Min(int.MaxValue, sum))), 0, t, target.Offset + i, 4);
                    }
                    break;

                default:
                    // Thrown before any byte of target is changed.
                    throw new NotSupportedException("bits per sample: " + bitsPerSample);
            }
        }
    }
}
