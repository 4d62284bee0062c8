using System.Collections.Generic;
using LanbeNo.Ui;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using Prism.Events;
using Xunit;

namespace LanbeNo.Tests.App
{
    public class SingleInstanceApplicationTests
    {
        /// <summary>
        /// A second start hands its command line to the first, logged on one (SingleInstanceBroker
        /// splits it on tabs): the first one's window is brought forward and each tel: / callto:
        /// address is asked to be called.
        /// </summary>
        [Fact]
        public void ArgumentsOfASecondStartActivateTheShellAndAskForTheirCalls()
        {
            var events = new EventAggregator();
            var activations = 0;
            var calls = new List<string>();
            events.GetEvent<ActivateApplicationEvent>().Subscribe(e => activations++, ThreadOption.PublisherThread, true);
            events.GetEvent<MakeCallEvent>().Subscribe(e => calls.Add(e.Destination), ThreadOption.PublisherThread, true);
            var application = new SingleInstanceApplication();

            application.ArgumentsReceived(new[] { "LanbeNo.Ui.exe", "tel:123" });
            Assert.Empty(calls);

            application.EventAggregator = events;
            events.GetEvent<LoggedOnEvent>().Publish(new LogonStateEventArgs(LogonState.LogOnCompletedLoadingData, LogonState.LoggedOn, null, LoginInitiator.UserInitiated));
            application.ArgumentsReceived("C:\\LanbeNo\\LanbeNo.Ui.exe\t--appname\tWork\ttel:%2B46812345\tcallto://555".Split('\t'));

            Assert.Equal(1, activations);
            Assert.Equal(new[] { "+46812345", "555" }, calls);
        }
    }
}
