using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Interop.Plantronics;
using LanbeNo.Tests.Platform;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using Xunit;

namespace LanbeNo.Tests.Headsets
{
    public class PlantronicsTests
    {
        [Fact]
        public void CallStatesReachTheSessionAndButtonsComeBackAsHeadsetEvents()
        {
            ProgramPlatform.Start();
            var device = new COMDevice { ProductName = "Test headset" };
            // The active device is set before the plug-in is built. The finally block clears this
            // static state so it does not leak into other tests.
            COMSessionManager.SetActiveDevice(device);
            try
            {
                using (var plantronics = new LanbeNo.Ui.Plantronics.Plantronics())
                {
                    var actions = new BlockingCollection<HeadsetActionEventArgs>();
                    plantronics.HeadsetEvent += (s, e) => actions.Add(e);
                    // A second subscriber gets the same actions.
                    var copies = new BlockingCollection<HeadsetActionEventArgs>();
                    plantronics.HeadsetEvent += (s, e) => copies.Add(e);
                    Assert.True(plantronics.Initialize(new RecordingHeadsetContext()));
                    var states = new List<CallState>();
                    // Single fails unless Initialize registered exactly one session under this
                    // plug-in name.
                    COMSessionManager.Sessions.Single(s => s.PluginName == "Welnolin LanbeNo").onCallStateChanged += e => states.Add(e.CallState);

                    plantronics.IncomingCall("c1", "100", "Bob");
                    plantronics.AnsweredCall("c1");
                    Assert.Equal(new List<CallState> { CallState.CallState_Ringing, CallState.CallState_InProgress }, states);

                    // The button press and the mute change can arrive in either order, so actions
                    // are compared after sorting by enum value.
                    device.PressButton(DeviceHeadsetButton.HeadsetButton_Flash);
                    device.SetMute(true);
                    Assert.True(actions.TryTake(out var button, 5000));
                    Assert.True(actions.TryTake(out var mute, 5000));
                    Assert.Equal(new List<HeadsetAction> { HeadsetAction.AnswerButton, HeadsetAction.MuteActivated }, new[] { button.Action, mute.Action }.OrderBy(a => a).ToList());
                    Assert.True(copies.TryTake(out var buttonCopy, 5000));
                    Assert.True(copies.TryTake(out var muteCopy, 5000));
                    Assert.Equal(new[] { button.Action, mute.Action }.OrderBy(a => a), new[] { buttonCopy.Action, muteCopy.Action }.OrderBy(a => a));
                }
            }
            finally
            {
                COMSessionManager.SetActiveDevice(null);
            }
        }
    }
}
