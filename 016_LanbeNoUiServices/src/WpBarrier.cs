using System;
using System.Threading;

namespace LanbeNo.Ui.Services
{
    /// <summary>
    /// Lets one caller at a time through: IsAllowedAccess claims the barrier, and disposing the
    /// handler from GetResetHandler opens it again.
    /// </summary>
    public sealed class WpBarrier
    {
        private int _taken;

        public bool IsAllowedAccess() => Interlocked.CompareExchange(ref _taken, 1, 0) == 0;

        public IDisposable GetResetHandler() => new ResetHandler(this);

        private sealed class ResetHandler : IDisposable
        {
            private WpBarrier _barrier;

            public ResetHandler(WpBarrier barrier) => _barrier = barrier;

            public void Dispose() => Interlocked.Exchange(ref _barrier, null)?.Reset();
        }

        private void Reset() => Interlocked.Exchange(ref _taken, 0);
    }
}
