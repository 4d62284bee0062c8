using System.Collections.Concurrent;
using System.Linq;
using LanbeNo.Tests.Headsets;
using LanbeNo.Tests.Platform;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using Xunit;
using YealinkUsbSDK;

namespace LanbeNo.Tests.Plugins
{
    public class YealinkTests
    {
        [Fact]
        public void IncomingCallReachesTheHeadsetAndOffHookAnswers()
        {
            ProgramPlatform.Start();
            var device = new Device("y1", "Yealink Test");
            // Attached before Initialize, so the plugin sees the device.
            ServiceFactory.AttachDevice(device);
            try
            {
                using (var yealink = new LanbeNo.Ui.Yealink.Yealink())
                {
                    // The headset event may come on another thread; the blocking collection lets
                    // the test wait up to 5 s for it.
                    var actions = new BlockingCollection<HeadsetActionEventArgs>();
                    yealink.HeadsetEvent += (s, e) => actions.Add(e);
                    Assert.True(yealink.Initialize(new RecordingHeadsetContext()));

                    yealink.IncomingCall("c1", "100", "Bob");
                    // Exactly one call must be on the device, in the Incoming state.
                    Assert.Equal("Incoming", device.Calls.Values.Single());
                    Assert.Equal("Bob", device.LastContact.Name);

                    // Going off hook on a ringing call must be reported as the answer button.
                    device.PressButton(HidInputDef.HID_IN_OFFHOOK);
                    Assert.True(actions.TryTake(out var answer, 5000));
                    Assert.Equal(HeadsetAction.AnswerButton, answer.Action);
                }
            }
            finally
            {
                ServiceFactory.DetachDevice(device);
            }
        }
    }
}
