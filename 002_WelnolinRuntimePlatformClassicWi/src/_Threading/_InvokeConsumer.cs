/*
 * Debounces work onto a thread-pool timer: each Invoke restarts a one-shot countdown, so calls
 * closer together than the delay produce one callback. With a 100 ms delay, calls at 0 ms and 60
 * ms fire the callback once, at about 160 ms.
 */
using System;
using System.Threading;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Threading
{
    internal sealed class _InvokeConsumer: IDisposable
    {
        private readonly int m_invokeDelayMilliseconds;
        private readonly LogWriter m_Log;
        private readonly Timer m_Timer;

        public _InvokeConsumer(LogWriter log, TimerCallback callback, int invokeDelayMilliseconds)
        {
            Constraints.NotNull(log, "log");
            Constraints.NotNull(callback, "callback");
            Constraints.PositiveInteger(invokeDelayMilliseconds, "invokeDelayMilliseconds");
            m_Log = log;
            // Created without a due time, so nothing fires until Invoke; the callback receives the
            // Timer itself as its state.
            m_Timer = new Timer(callback);
            m_invokeDelayMilliseconds = invokeDelayMilliseconds;
        }

        public void Dispose()
        {
            m_Log.Verbose("Dispose()");
            m_Timer.Dispose();
        }

        public void Invoke()
        {
            m_Timer.Change(m_invokeDelayMilliseconds, Timeout.Infinite);
        }
    }
}
