using System.Threading;
using LanbeNo.Ui.Infrastructure;
using Xunit;

namespace LanbeNo.Tests.Infrastructure
{
    public class LanbeNoObjectTests
    {
        [Fact]
        public void WithoutAnApplicationUiWorkRunsAtOnceOnTheCallingThread()
        {
            int thread = 0;
            // With no application UI, the callback runs inline. a - b is 0, so the recorded id is
            // this thread's.
            LanbeNoObject.RunOnUiThread((a, b) => thread = Thread.CurrentThread.ManagedThreadId + a - b, 2, 2, "test");

            Assert.Equal(Thread.CurrentThread.ManagedThreadId, thread);
            // This must not throw when there is no UI thread.
            LanbeNoObject.ThrowIfNotCalledFromUiThread();
        }
    }
}
