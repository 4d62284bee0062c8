using System.Collections.Generic;
using System.Threading;
using Prism.Events;
using Xunit;

namespace LanbeNo.Tests.Prism
{
    public class EventAggregatorTests
    {
        public class TextEvent : PubSubEvent<string> { }

        class InlineContext : SynchronizationContext
        {
            public int Posts;

            public override void Post(SendOrPostCallback d, object state)
            {
                Posts++;
                d(state);
            }
        }

        [Fact]
        public void PublishedEventReachesSubscriberUntilUnsubscribed()
        {
            var aggregator = new EventAggregator();
            var received = new List<string>();
            var token = aggregator.GetEvent<TextEvent>().Subscribe(received.Add);

            aggregator.GetEvent<TextEvent>().Publish("one");
            ((EventBase)aggregator.GetEvent<TextEvent>()).Unsubscribe(token);
            aggregator.GetEvent<TextEvent>().Publish("two");

            Assert.Equal(new[] { "one" }, received);
        }

        [Fact]
        public void UiThreadSubscriberRunsThroughContextOfAggregatorsThread()
        {
            var previous = SynchronizationContext.Current;
            var context = new InlineContext();
            SynchronizationContext.SetSynchronizationContext(context);
            var aggregator = new EventAggregator();
            SynchronizationContext.SetSynchronizationContext(previous);
            var received = new List<string>();
            aggregator.GetEvent<TextEvent>().Subscribe(received.Add, ThreadOption.UIThread, true);

            aggregator.GetEvent<TextEvent>().Publish("one");

            Assert.Equal(1, context.Posts);
            Assert.Equal(new[] { "one" }, received);
        }
    }
}
