using System;
using System.Threading;

namespace Welnolin.Auxiliary
{
    /// <summary>
    /// A disposable whose clean-up runs exactly once, however often Dispose is called; also from
    /// the finalizer (with disposing false) if it is never disposed. The clean-up is the callback,
    /// given this instance and the disposing flag, and then AfterDispose.
    /// </summary>
    public class DisposableOnce : IDisposable
    {
        private Action<object, bool> m_Callback;
        private int m_disposed;

        public DisposableOnce(Action<object, bool> callback)
        {
            m_Callback = callback;
        }

        ~DisposableOnce()
        {
            Dispose(false);
        }

        public bool IsDisposed => m_disposed != 0;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void AfterDispose(bool disposing)
        {
        }

        private void Dispose(bool disposing)
        {
            if (Interlocked.Exchange(ref m_disposed, 1) != 0)
                return;

            var callback = m_Callback;
            m_Callback = null;
            callback?.Invoke(this, disposing);
            AfterDispose(disposing);
        }
    }
}
