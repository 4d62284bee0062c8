using System;
using System.Diagnostics;

namespace Welnolin.Auxiliary
{
    /// <summary>
    /// Lets an action (such as a diagnostic log line) through at most once per interval.
    /// ShouldContinue answers true when the interval has passed since the last true; with
    /// allowFirst the very first call is let through at once. When a log is given, the number of
    /// calls held back is written at Debug level with the next one let through.
    /// </summary>
    public sealed class TimeBasedLimiter
    {
        private readonly LogWriter m_Log;
        private readonly long m_intervalTicks;
        private readonly Stopwatch m_Watch = Stopwatch.StartNew();
        private long m_lastTicks;
        private bool m_started;
        private int m_suppressed;

        public TimeBasedLimiter(LogWriter log, int intervalMilliseconds, bool allowFirst)
        {
            Constraints.PositiveInteger(intervalMilliseconds, nameof(intervalMilliseconds));

            m_Log = log;
            m_intervalTicks = intervalMilliseconds * Stopwatch.Frequency / 1000;
            m_started = !allowFirst;
        }

        public bool ShouldContinue()
        {
            lock (m_Watch)
            {
                var now = m_Watch.ElapsedTicks;
                if (m_started && now - m_lastTicks < m_intervalTicks)
                {
                    m_suppressed++;
                    return false;
                }

                m_started = true;
                m_lastTicks = now;
                if (m_suppressed > 0 && m_Log != null && m_Log.IsDebugEnabled)
                    m_Log.Debug(m_suppressed + " calls held back");
                m_suppressed = 0;
                return true;
            }
        }
    }
}
