// Part of the CSCore stand-in: the clock of the stand-in sound devices. Without sound hardware a
// device thread runs one step per period (one buffer of audio) at the pace of real time.
using System;
using System.Diagnostics;
using System.Threading;

namespace CSCore
{
    internal sealed class Pump
    {
        private Thread m_Thread;
        private volatile bool m_stop;

        /// <summary>
        /// Runs step every period until Stop or until step returns false or throws; in the last
        /// two cases ended is called on the device thread with the exception, if any.
        /// </summary>
        public void Start(string name, int periodMilliseconds, ThreadPriority priority, Func<bool> step, Action<Exception> ended)
        {
            m_stop = false;
            var thread = new Thread(() =>
            {
                Exception error = null;
                var clock = Stopwatch.StartNew();
                try
                {
                    for (long n = 1; !m_stop && step(); n++)
                    {
                        long wait = n * periodMilliseconds - clock.ElapsedMilliseconds;
                        if (wait > 0)
                            Thread.Sleep((int)wait);
                    }
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                if (!m_stop)
                    ended(error);
            }) { IsBackground = true, Name = name, Priority = priority };
            m_Thread = thread;
            thread.Start();
        }

        /// <summary>
        /// Waits for the device thread to end, unless called on it.
        /// </summary>
        public void Stop()
        {
            m_stop = true;
            var thread = m_Thread;
            if (thread != null && thread != Thread.CurrentThread)
                thread.Join();
        }
    }
}
