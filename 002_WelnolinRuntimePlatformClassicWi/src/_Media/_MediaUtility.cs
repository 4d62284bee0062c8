using CSCore;
using Welnolin.Media;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Media
{
    /// <summary>
    /// Converts between the platform's PCM codecs and CSCore wave formats; float codecs are
    /// IeeeFloat, all others integer PCM.
    /// </summary>
    internal static class _MediaUtility
    {
        public static WaveFormat GetWaveFormat(this PCMCodec codec)
        {
            Constraints.NotNull(codec, "codec");

            return new WaveFormat(codec.SampleRate, codec.BitsPerSample, codec.Channels, codec.IsFloat ? AudioEncoding.IeeeFloat : AudioEncoding.Pcm);
        }

        public static PCMCodec GetPCMCodec(this WaveFormat format)
        {
            Constraints.NotNull(format, "format");

            return new PCMCodec(format.SampleRate, format.BitsPerSample, format.Channels, true, format.WaveFormatTag == AudioEncoding.IeeeFloat);
        }
    }
}
