using System.Threading;
using Busylight;
using LanbeNo.Tests.Platform;
using LanbeNo.Ui.Services;
using Prism.Events;
using Xunit;

namespace LanbeNo.Tests.Plugins
{
    public class KuandoBusyLightTests
    {
        [Fact]
        public void TheProgramLoadsTheLightWhichFollowsTheCallState()
        {
            ProgramPlatform.Start();
            using var plugins = ProgramEntry.Start("LanbeNo.Ui.KuandoBusyLight.dll", "BusylightSDK.dll");
            var light = new BusylightDevice();
            // Attached before the client service starts, so the light is found when the headsets
            // start.
            SDK.AttachDevice(light);
            try
            {
                using (var client = new ClientService(new EventAggregator(), new MonitorService(), null))
                {
                    var headsets = client.HeadsetService;
                    // The headset is registered under this exact name.
                    Assert.True(SpinWait.SpinUntil(() => headsets.IsHeadsetActive("Kunado BusyLight SDK"), 10000));

                    headsets.IncomingCall("c1", "100", "Bob");
                    // Ringing shows as a red blink.
                    Assert.Equal("Blink", light.Effect);
                    Assert.Equal(255, light.Color.RedRgbValue);

                    headsets.CallHeld("c1");
                    // A held call shows as a blue pulse.
                    Assert.Equal("Pulse", light.Effect);
                    Assert.Equal(255, light.Color.BlueRgbValue);

                    headsets.CallTerminated("c1");
                    // After the call ends all three color channels are zero, so the light is off.
                    Assert.Equal(0, light.Color.RedRgbValue + light.Color.GreenRgbValue + light.Color.BlueRgbValue);
                }
            }
            finally
            {
                SDK.DetachDevice(light);
            }
        }
    }
}
