/*
 * Fires a callback periodically through the winmm multimedia timer and raises the system timer
 * resolution to 4 ms while any instance runs. Start registers a periodic event and Stop kills it.
 * A static counter shared by all instances makes the first Start call timeBeginPeriod and the last
 * Stop call timeEndPeriod. An instance built with startAndStoppable false starts in its
 * constructor, then ignores Start and Stop until Dispose unlocks and stops it.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Timers
{
    internal sealed class MMTimer: IDisposable
    {
        #region Imports

        private const UInt32 EVENT_TYPE = 1; // TIME_PERIODIC = 1, TIME_ONESHOT = 0;
        private const UInt32 Resolution = 4U; // 4ms

        private const UInt32 TIME_PERIODIC = 1;

        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 timeBeginPeriod(UInt32 uPeriod);

        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 timeEndPeriod(UInt32 uPeriod);

        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 timeKillEvent(Int32 id);

        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 timeSetEvent(UInt32 uDelay, UInt32 uResolution, TimerEventHandler lpTimeProc, IntPtr dwUser, UInt32 fuEvent);

        #endregion

        private delegate void TimerEventHandler(UInt32 uTimerID, UInt32 uMsg, IntPtr dwUser, IntPtr dw1, IntPtr dw2);

        private static Int32 ms_beginCounter;
        private readonly TimerCallback m_Callback;
        private readonly UInt32 m_interval;
        private Boolean m_startAndStoppable;
        /// <summary>
        /// Kept in a field so the delegate handed to native code stays reachable for as long as the
        /// timer may call it.
        /// </summary>
        private readonly TimerEventHandler m_TimerEventHandler;
        private Int32 m_timerId;

        public MMTimer(TimerCallback callback, UInt32 interval, Boolean startAndStoppable)
        {
            if (callback == null)
                throw new ArgumentNullException("callback");

            // interval is unsigned, so this rejects only 0.
            if (interval <= 0)
                throw new ArgumentOutOfRangeException("interval");

            m_Callback = callback;
            m_interval = interval;
            m_TimerEventHandler = OnTimer;
            m_startAndStoppable = true; // see Stop()

            if (startAndStoppable == false)
            {
                Start();
                m_startAndStoppable = false;
            }
        }

        public void Dispose()
        {
            m_startAndStoppable = true; // see Stop()
            Stop();
        }

        public void Start()
        {
            if (m_startAndStoppable == false)
                return;

            if (m_timerId == 0)
            {
                // Two running timers take the counter to 2; stopping one leaves 1 and keeps the 4
                // ms period until the other stops.
                if (Interlocked.Increment(ref ms_beginCounter) == 1)
                    timeBeginPeriod(Resolution);

                // The delay is m_interval ms with resolution 0, and the flags combine to the
                // periodic value 1.
                m_timerId = timeSetEvent(m_interval, 0, m_TimerEventHandler, IntPtr.Zero, TIME_PERIODIC | EVENT_TYPE);
            }
        }

        public void Stop()
        {
            if (m_startAndStoppable == false)
                return;

            // A zero id means the timer is not running, so repeated Stop calls do nothing.
            if (m_timerId > 0)
            {
                timeKillEvent(m_timerId);

                if (Interlocked.Decrement(ref ms_beginCounter) == 0)
                    timeEndPeriod(Resolution);

                m_timerId = 0;
            }
        }

        private void OnTimer(UInt32 uTimerID, UInt32 uMsg, IntPtr dwUser, IntPtr dw1, IntPtr dw2)
        {
            // Runs on the thread winmm uses for callbacks, not the caller's, and passes null as
            // the state.
            m_Callback(null);
        }
    }
}
