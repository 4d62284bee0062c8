using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using JabraHidTelephonyApi;
using LanbeNo.Tests.Platform;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Services;
using Prism.Events;
using Xunit;

namespace LanbeNo.Tests.Plugins
{
    public class JabraTests
    {
        [Fact]
        public void HeadsetServiceLoadsJabraWhichRingsAnswersAndReportsOutOfRange()
        {
            ProgramPlatform.Start();
            ProgramEntry.Start("LanbeNo.Ui.Jabra.dll", "JabraHidTelephonyApi.dll");
            var device = new HidTelephonyDevice("Jabra Test");
            ServiceFactory.AttachDevice(device);
            try
            {
                using (var client = new ClientService(new EventAggregator(), new MonitorService(), null))
                {
                    var headsets = (HeadsetService)client.HeadsetService;
                    var actions = new BlockingCollection<HeadsetActionEventArgs>();
                    headsets.HeadsetEvent += (s, e) => actions.Add(e);
                    headsets.Activate();
                    Assert.True(SpinWait.SpinUntil(() => headsets.IsHeadsetActive("Jabra SDK"), 10000));

                    headsets.IncomingCall("c1", "100", "Bob");
                    Assert.True(device.IsRinging);
                    Assert.Equal("Bob", device.CallerId);

                    device.PressButton(ButtonId.OnOff, true);
                    Assert.True(actions.TryTake(out var answer, 5000));
                    Assert.Equal(HeadsetAction.AnswerButton, answer.Action);

                    device.ChangeState(StateId.OutOfRange, true);
                    Assert.Equal(HealthStatus.Warning, client.HealthService.Domains.Single(d => d.ObjectId == "Jabra").Status);
                }
            }
            finally
            {
                ServiceFactory.DetachDevice(device);
            }
        }
    }
}
