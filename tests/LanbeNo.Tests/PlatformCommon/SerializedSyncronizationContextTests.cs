using System.Collections.Generic;
using System.Linq;
using Welnolin.Runtime.Platform.Common._Threading;
using Xunit;

namespace LanbeNo.Tests.PlatformCommon
{
    public class SerializedSyncronizationContextTests
    {
        [Fact]
        public void RunsPostsInOrderAndSendWaitsForThem()
        {
            var context = new _SerializedSyncronizationContext(global::Welnolin.Platform.NullLogWriter);
            var seen = new List<int>();

            // 200 posts make ordering faults likely to show.
            for (int i = 0; i < 200; i++)
                context.Post(o => seen.Add((int)o), i);
            // A throwing item must not stop the queue; the Send after it still has to run.
            context.Post(o => throw new System.InvalidOperationException(), null);
            // Send returns only after its own item runs, and that item runs after all earlier
            // posts. The list is complete on return, without extra waiting.
            context.Send(o => seen.Add(-1), null);

            Assert.Equal(Enumerable.Range(0, 200).Concat(new[] { -1 }), seen);
        }
    }
}
