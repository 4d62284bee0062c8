/*
 * Implements the media source clock by passing every member straight to one private Stopwatch, so
 * elapsed time, running state and start, stop and reset all behave exactly as Stopwatch does.
 */
using System.Diagnostics;

namespace Welnolin.Media
{
    /// <summary>
    /// Uses <see cref="Stopwatch"/> as source.
    /// </summary>
    internal sealed class DefaultMediaSourceClock : MediaSourceClock
    {
        public long ElapsedMilliseconds
        {
            get
            {
                return m_Stopwatch.ElapsedMilliseconds;
            }
        }

        public bool IsRunning
        {
            get
            {
                return m_Stopwatch.IsRunning;
            }
        }

        public void Reset()
        {
            // Stopwatch.Reset both stops timing and zeroes the elapsed time, so IsRunning is false
            // afterwards.
            m_Stopwatch.Reset();
        }

        public void Start()
        {
            m_Stopwatch.Start();
        }

        public void Stop()
        {
            m_Stopwatch.Stop();
        }

        private readonly Stopwatch m_Stopwatch = new Stopwatch();
    }
}
