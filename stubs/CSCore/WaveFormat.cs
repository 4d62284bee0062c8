// Stands in for CSCore (the .NET audio library): the wave format and the source interfaces.
using System;

namespace CSCore
{
    public enum AudioEncoding : short
    {
        Unknown = 0,
        Pcm = 1,
        IeeeFloat = 3,
    }

    public interface IAudioSource : IDisposable
    {
        bool CanSeek { get; }
        WaveFormat WaveFormat { get; }
        long Position { get; set; }
        long Length { get; }
    }

    public interface IReadableAudioSource<in T> : IAudioSource
    {
        int Read(T[] buffer, int offset, int count);
    }

    public interface IWaveSource : IReadableAudioSource<byte>
    {
    }

    /// <summary>
    /// Interleaved audio format: 16 bit and 32 bit PCM are signed integers, 32 bit IeeeFloat is
    /// float.
    /// </summary>
    public class WaveFormat
    {
        public WaveFormat(int sampleRate, int bits, int channels)
            : this(sampleRate, bits, channels, AudioEncoding.Pcm)
        {
        }

        public WaveFormat(int sampleRate, int bits, int channels, AudioEncoding encoding)
        {
            if (sampleRate < 1) throw new ArgumentOutOfRangeException(nameof(sampleRate));
            if (bits < 1) throw new ArgumentOutOfRangeException(nameof(bits));
            if (channels < 1) throw new ArgumentOutOfRangeException(nameof(channels));

            SampleRate = sampleRate;
            BitsPerSample = bits;
            Channels = channels;
            WaveFormatTag = encoding;
        }

        public int SampleRate { get; }
        public int BitsPerSample { get; }
        public int Channels { get; }
        public AudioEncoding WaveFormatTag { get; }

        public int BytesPerSample => BitsPerSample / 8;
        public int BlockAlign => Channels * BytesPerSample;
        public int BytesPerSecond => SampleRate * BlockAlign;

        public long MillisecondsToBytes(double milliseconds)
        {
            long bytes = (long)(BytesPerSecond / 1000.0 * milliseconds);
            return bytes - bytes % BlockAlign;
        }

        public override string ToString()
            => $"ChannelsAvailable: {Channels}|SampleRate: {SampleRate}|Bps: {BytesPerSecond}|BlockAlign: {BlockAlign}|BitsPerSample: {BitsPerSample}|Encoding: {WaveFormatTag}";
    }
}
