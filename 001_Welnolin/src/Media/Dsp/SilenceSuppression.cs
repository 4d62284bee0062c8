using System;

namespace Welnolin.Media.Dsp
{
    /// <summary>
    /// Sits in front of a capture receiver and holds back silence: once the peak level has stayed
    /// below Threshold for Hangover, frames are dropped until sound returns; the first frame
    /// after a dropped run carries the marker flag (start of a talk spurt). 32-bit samples are
    /// taken as floats, the shared-mode capture format.
    /// </summary>
    public sealed class SilenceSuppression : MediaStream
    {
        public const double Threshold = 0.005;      // about -46 dBFS
        public static readonly TimeSpan Hangover = TimeSpan.FromMilliseconds(300);

        private readonly MediaStream m_Receiver;
        private readonly int m_bytesPerSample;
        private readonly long m_hangoverBytes;
        private long m_silentBytes;
        private bool m_suppressing;

        public SilenceSuppression(MediaStream receiver, int sampleRate, int bitsPerSample, int channels)
        {
            Constraints.NotNull(receiver, nameof(receiver));
            Constraints.PositiveInteger(sampleRate, nameof(sampleRate));
            Constraints.PositiveInteger(bitsPerSample, nameof(bitsPerSample));
            Constraints.PositiveInteger(channels, nameof(channels));

            m_Receiver = receiver;
            m_bytesPerSample = bitsPerSample / 8;
            m_hangoverBytes = (long)(Hangover.TotalSeconds * sampleRate) * m_bytesPerSample * channels;
        }

        public MediaFrameResult Test(MediaFrame frame)
        {
            return m_Receiver.Test(frame);
        }

        public MediaFrameResult Write(MediaFrame frame)
        {
            var data = frame.Data;
            var peak = MediaUtility.GetPeak(data.Array, data.Offset, data.Count, m_bytesPerSample, m_bytesPerSample == 4);

            if (peak < Threshold)
            {
                m_silentBytes += data.Count;
                if (m_silentBytes > m_hangoverBytes)
                    m_suppressing = true;

                if (m_suppressing)
                    return MediaFrameResult.Dropped;
            }
            else
            {
                m_silentBytes = 0;
                if (m_suppressing)
                {
                    m_suppressing = false;
                    frame.Flags |= MediaFrameFlag.Marker;
                }
            }

            return m_Receiver.Write(frame);
        }

        /// <summary>
        /// The receiver belongs to the device, so it is not disposed here.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
