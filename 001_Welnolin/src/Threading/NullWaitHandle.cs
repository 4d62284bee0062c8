/*
 * A wait handle whose three overridden WaitOne overloads return false at once without waiting,
 * shared through a single instance.
 */
using System;
using System.Threading;

namespace Welnolin.Threading
{
    internal sealed class NullWaitHandle : WaitHandle
    {
        private NullWaitHandle() { }

        public override bool WaitOne() => false;
        public override bool WaitOne(int millisecondsTimeout) => false;
        public override bool WaitOne(TimeSpan timeout) => false;

        public static readonly WaitHandle Instance = new NullWaitHandle();
    }
}
