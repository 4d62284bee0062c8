/*
 * Times a span of code: the constructor starts a stopwatch, and the first Dispose stops it and,
 * when a log was given, writes the elapsed milliseconds, so a using block brackets the measured
 * work.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Welnolin;

namespace LanbeNo.Ui.Infrastructure.Helpers
{
    // Helps to measure code performance using start-stop timers with a reveal nice logging output 
    public class DisposableStopWatch : IDisposable
    {
        private bool _disposed;

        private static int _instanceCount;
        private readonly Welnolin.LogWriter _log;
        private readonly Stopwatch _sw;

        public DisposableStopWatch(Welnolin.LogWriter log, string identifier = null)
        {
            // Interlocked keeps the shared counter correct across threads, so concurrent instances
            // get distinct numbers; the third instance created, for example, is tagged
            // StopWatch#3.
            int instanceCounter = Interlocked.Increment(ref _instanceCount);
            if (log != null)
            {
                _log = log[$"StopWatch#{instanceCounter}:{identifier}:"];
                _log.Info(Stopwatch.IsHighResolution
                    ? "A high resolution timer has been started"
                    : "A low resolution timer has been started");
            }
            else
            {
                _log = null;
            }

            _sw = new Stopwatch();
            _sw.Start();
        }

        protected virtual void Dispose(bool disposing)
        {
            // The guard makes later Dispose calls do nothing, so the watch is not stopped again
            // and a second time is not logged.
            if (!_disposed)
            {
                if (disposing)
                {
                    _sw.Stop();

                    _log?.Info($"Timer stopped operation took {_sw.Elapsed.TotalMilliseconds} ms to complete");
                }

                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
