using Busylight;
using LanbeNo.Tests.Headsets;
using LanbeNo.Tests.Platform;
using Xunit;

namespace LanbeNo.Tests.Plugins
{
    public class KuandoBusyLightTests
    {
        [Fact]
        public void LightFollowsTheCallState()
        {
            ProgramPlatform.Start();
            var light = new BusylightDevice();
            SDK.AttachDevice(light);
            try
            {
                using (var busyLight = new LanbeNo.Ui.KuandoBusyLight.BusyLight())
                {
                    Assert.True(busyLight.Initialize(new RecordingHeadsetContext()));

                    busyLight.IncomingCall("c1", "100", "Bob");
                    Assert.Equal("Blink", light.Effect);
                    Assert.Equal(255, light.Color.RedRgbValue);

                    busyLight.HoldCall("c1");
                    Assert.Equal("Pulse", light.Effect);
                    Assert.Equal(255, light.Color.BlueRgbValue);

                    busyLight.TerminateCall("c1");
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
