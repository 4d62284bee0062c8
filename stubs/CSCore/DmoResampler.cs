// Stands in for CSCore.DSP.DmoResampler (CSCore's resampler over the Windows DMO resampler): here
// a linear interpolating resampler that also converts sample type and channel count.
using System;

namespace CSCore.DSP
{
    public class DmoResampler : IWaveSource
    {
        private readonly IWaveSource m_Source;
        private readonly WaveFormat m_InputFormat;
        private readonly WaveFormat m_OutputFormat;
        private readonly double m_step;
        private byte[] m_inputBuffer = new byte[0];
        // The input frames kept from the previous read (one or two, interleaved), and the position
        // of the next output frame in input frames counted from the first of them.
        private float[] m_previous;
        private double m_position;

        public DmoResampler(IWaveSource source, WaveFormat outputFormat)
        {
            m_Source = source ?? throw new ArgumentNullException(nameof(source));
            m_OutputFormat = outputFormat ?? throw new ArgumentNullException(nameof(outputFormat));
            m_InputFormat = source.WaveFormat ?? throw new ArgumentException("source has no format", nameof(source));
            m_step = (double)m_InputFormat.SampleRate / m_OutputFormat.SampleRate;
        }

        public bool CanSeek => m_Source.CanSeek;

        public WaveFormat WaveFormat => m_OutputFormat;

        public long Length => Convert(m_Source.Length, m_InputFormat, m_OutputFormat);

        public long Position
        {
            get => Convert(m_Source.Position, m_InputFormat, m_OutputFormat);
            set
            {
                m_Source.Position = Convert(value, m_OutputFormat, m_InputFormat);
                m_previous = null;
                m_position = 0;
            }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            int outFrames = count / m_OutputFormat.BlockAlign;
            if (outFrames <= 0)
                return 0;

            int inChannels = m_InputFormat.Channels, inBlock = m_InputFormat.BlockAlign;
            int have = m_previous != null ? m_previous.Length / inChannels : 0;
            int wanted = (int)(m_position + (outFrames - 1) * m_step) + 2 - have;
            if (m_inputBuffer.Length < wanted * inBlock)
                m_inputBuffer = new byte[wanted * inBlock];

            int read = 0, r;
            while (read < wanted * inBlock && (r = m_Source.Read(m_inputBuffer, read, wanted * inBlock - read)) > 0)
                read += r;

            int frames = have + read / inBlock;
            var input = new float[frames * inChannels];
            if (have > 0)
                Array.Copy(m_previous, input, m_previous.Length);
            for (int i = have * inChannels, b = 0; i < input.Length; i++, b += m_InputFormat.BytesPerSample)
                input[i] = ReadSample(m_inputBuffer, b, m_InputFormat);

            int produced = 0, outChannels = m_OutputFormat.Channels, o = offset;
            while (produced < outFrames)
            {
                int i = (int)m_position;
                if (i + 1 >= frames)
                    break;

                float f = (float)(m_position - i);
                for (int c = 0; c < outChannels; c++)
                {
                    float a = Sample(input, i, c, inChannels, outChannels), z = Sample(input, i + 1, c, inChannels, outChannels);
                    WriteSample(buffer, o, m_OutputFormat, a + (z - a) * f);
                    o += m_OutputFormat.BytesPerSample;
                }
                m_position += m_step;
                produced++;
            }

            // The next read starts from the frame the next output frame lies after.
            if (frames > 0)
            {
                int keep = Math.Min((int)m_position, frames - 1);
                m_previous = new float[(frames - keep) * inChannels];
                Array.Copy(input, keep * inChannels, m_previous, 0, m_previous.Length);
                m_position -= keep;
            }

            return produced * m_OutputFormat.BlockAlign;
        }

        public void Dispose()
        {
            m_Source.Dispose();
        }

        private static long Convert(long bytes, WaveFormat from, WaveFormat to)
        {
            long frames = (long)(bytes / from.BlockAlign * ((double)to.SampleRate / from.SampleRate));
            return frames * to.BlockAlign;
        }

        /// <summary>
        /// Several input channels mixed into one output channel are averaged; otherwise output
        /// channel c takes input channel c, or the last one there is.
        /// </summary>
        private static float Sample(float[] input, int frame, int channel, int inChannels, int outChannels)
        {
            if (outChannels == 1 && inChannels > 1)
            {
                float sum = 0;
                for (int c = 0; c < inChannels; c++)
                    sum += input[frame * inChannels + c];
                return sum / inChannels;
            }
            return input[frame * inChannels + Math.Min(channel, inChannels - 1)];
        }

        private static float ReadSample(byte[] data, int offset, WaveFormat format)
        {
            if (format.WaveFormatTag == AudioEncoding.IeeeFloat)
                return BitConverter.ToSingle(data, offset);

            switch (format.BitsPerSample)
            {
                case 8: return (data[offset] - 128) / 128f;
                case 16: return BitConverter.ToInt16(data, offset) / 32768f;
                case 24: return ((data[offset] << 8 | data[offset + 1] << 16 | data[offset + 2] << 24) >> 8) / 8388608f;
                case 32: return BitConverter.ToInt32(data, offset) / 2147483648f;
            }
            throw new NotSupportedException("bits per sample: " + format.BitsPerSample);
        }

        private static void WriteSample(byte[] data, int offset, WaveFormat format, float value)
        {
            value = Math.Max(-1f, Math.Min(1f, value));
            byte[] bytes;
            if (format.WaveFormatTag == AudioEncoding.IeeeFloat)
                bytes = BitConverter.GetBytes(value);
            else
                switch (format.BitsPerSample)
                {
                    case 8: data[offset] = (byte)(value * 127 + 128); return;
                    case 16: bytes = BitConverter.GetBytes((short)(value * 32767)); break;
                    case 24:
                        int v = (int)(value * 8388607);
                        data[offset] = (byte)v; data[offset + 1] = (byte)(v >> 8); data[offset + 2] = (byte)(v >> 16);
                        return;
                    case 32: bytes = BitConverter.GetBytes((int)(value * 2147483647.0)); break;
                    default: throw new NotSupportedException("bits per sample: " + format.BitsPerSample);
                }
            Buffer.BlockCopy(bytes, 0, data, offset, bytes.Length);
        }
    }
}
