/*
 * Lets one thread block until another reports a yes/no outcome. Setting Result stores the value
 * and releases any waiter, while WaitForResult reports whether that signal arrived in time.
 */
using System;
using System.Threading;
using Welnolin;

namespace LanbeNo.Ui.Yealink
{
    public class AsyncState
    {
        private readonly ManualResetEventSlim _waitHandle;

        private bool _success;

        public AsyncState()
        {
            _waitHandle = new ManualResetEventSlim();
        }

        public bool WaitForResult(int timeoutSecs = 5)
        {
            try
            {
                // Returns false on timeout. Nothing resets the handle, so once Result is set,
                // later waits return true at once.
                return _waitHandle.Wait(TimeSpan.FromSeconds(timeoutSecs));
            }
            catch (Exception ex)
            {
                // Any exception while waiting is logged and reported the same as a timeout.
                Platform.Current.GetLogWriter("headset")["Jabra"].Error("Exception while waiting for async operation", ex);
            }

            return false;
        }

        public bool Result
        {
            get => _success;
            set
            {
                // The value is stored before Set, so a waiter woken by the signal reads the new
                // Result.
                _success = value;
                _waitHandle.Set();
            }
        }
    }
}
