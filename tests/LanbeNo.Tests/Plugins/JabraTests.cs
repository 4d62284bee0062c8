using System.Linq;
using System.Threading;
using JabraHidTelephonyApi;
using LanbeNo.Tests.Platform;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Services;
using Prism.Events;
using Xunit;

namespace LanbeNo.Tests.Plugins
{
    public class JabraTests
    {
        [Fact]
        public void TheProgramLoadsJabraWhichRingsMutesTheMicrophoneAndReportsOutOfRange()
        {
            ProgramPlatform.Start();
            // Loads the plugin and its library as the program does; they stay loaded until the end
            // of the method.
            using var plugins = ProgramEntry.Start("LanbeNo.Ui.Jabra.dll", "JabraHidTelephonyApi.dll");
            var device = new HidTelephonyDevice("Jabra Test");
            // The device is attached before the client service starts, so the plugin finds it when
            // the headsets start.
            ServiceFactory.AttachDevice(device);
            try
            {
                // The client service starts the headsets itself.
                using (var client = new ClientService(new EventAggregator(), new MonitorService(), null))
                {
                    var headsets = client.HeadsetService;
                    // Headsets start in the background, so the test polls for up to 10 s.
                    Assert.True(SpinWait.SpinUntil(() => headsets.IsHeadsetActive("Jabra SDK"), 10000));

                    headsets.IncomingCall("c1", "100", "Bob");
                    Assert.True(device.IsRinging);
                    Assert.Equal("Bob", device.CallerId);

                    // The headset's mute button mutes (or unmutes) the program's microphone.
                    var muted = !client.MediaDeviceManager.MicrophoneMuted;
                    device.PressButton(ButtonId.MicMute, muted);
                    Assert.True(SpinWait.SpinUntil(() => client.MediaDeviceManager.MicrophoneMuted == muted, 5000));

                    device.ChangeState(StateId.OutOfRange, true);
                    // Out of range must show as a warning in the plugin's health domain.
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
