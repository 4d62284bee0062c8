/*
 * Checks the Kuando busy light plug-in as the program loads it. WithTheLoadedLight starts the
 * platform and copies the plug-in and its SDK beside the entry program. It then attaches a light
 * device to the SDK, builds a ClientService and waits until the headset service reports the
 * light's plug-in active. After the test it disposes the client and, in a finally block, detaches
 * the light. The tests then drive the headset service and read the colour and effect of the light,
 * or they stop and start the service while the unload is kept running.
 */
using System;
using System.Reflection;
using System.Threading;
using Busylight;
using LanbeNo.Tests.Platform;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Services;
using Prism.Events;
using Xunit;

namespace LanbeNo.Tests.Plugins
{
    public class KuandoBusyLightTests
    {
        private static void WithTheLoadedLight(Action<IHeadsetService, BusylightDevice> test)
        {
            ProgramPlatform.Start();
            // The using declaration deletes the copied plug-ins only when the method ends, after
            // the client is disposed and the light detached.
            using var plugins = ProgramEntry.Start("LanbeNo.Ui.KuandoBusyLight.dll", "BusylightSDK.dll");
            var light = new BusylightDevice();
            SDK.AttachDevice(light);
            try
            {
                using (var client = new ClientService(new EventAggregator(), new MonitorService(), null))
                {
                    var headsets = client.HeadsetService;
                    // The plug-in must be both active by this name and have a device attached,
                    // within 10 seconds.
                    Assert.True(SpinWait.SpinUntil(() => headsets.IsHeadsetActive("Kunado BusyLight SDK") && headsets.HasActiveDevices(), 10000));
                    test(headsets, light);
                }
            }
            finally
            {
                SDK.DetachDevice(light);
            }
        }

        [Fact]
        public void TheProgramLoadsTheLightWhichFollowsTheCallState()
        {
            WithTheLoadedLight((headsets, light) =>
            {
                // Each call state maps to a light: ringing blinks red, held pulses blue, and an
                // ended call turns every channel off.
                headsets.IncomingCall("c1", "100", "Bob");
                Assert.Equal("Blink", light.Effect);
                Assert.Equal(255, light.Color.RedRgbValue);

                headsets.CallHeld("c1");
                Assert.Equal("Pulse", light.Effect);
                Assert.Equal(255, light.Color.BlueRgbValue);

                headsets.CallTerminated("c1");
                Assert.Equal(0, light.Color.RedRgbValue + light.Color.GreenRgbValue + light.Color.BlueRgbValue);
            });
        }

        [Fact]
        public void AStartRequestedWhileTheHeadsetsUnloadIsQueuedAndRunsAfterIt()
        {
            WithTheLoadedLight((headsets, light) =>
            {
                // The light's SDK turns the light off under the lock of its device list, so
                // holding that lock keeps the unload running.
                var devices = typeof(SDK).GetField("_attached", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                lock (devices)
                {
                    // With the SDK lock held, the unload started here can't finish. The service
                    // must first report the plug-in inactive and then accept Activate while the
                    // unload is still running.
                    headsets.Deactivate();
                    Assert.True(SpinWait.SpinUntil(() => !headsets.IsHeadsetActive("Kunado BusyLight SDK"), 10000));
                    headsets.Activate();
                }

                // The queued start runs once the lock is released and the unload ends.
                Assert.True(SpinWait.SpinUntil(() => headsets.IsHeadsetActive("Kunado BusyLight SDK"), 10000));
            });
        }

        [Fact]
        public void AStopUnloadsTheLightEvenWithNoLightAttached()
        {
            WithTheLoadedLight((headsets, light) =>
            {
                // Detaching the only light leaves the plug-in loaded but without an active device.
                // The stop must still bring DevicesLoaded to zero.
                SDK.DetachDevice(light);
                Assert.True(SpinWait.SpinUntil(() => !headsets.HasActiveDevices(), 10000));

                headsets.Deactivate();

                Assert.True(SpinWait.SpinUntil(() => headsets.DevicesLoaded == 0, 10000));
            });
        }
    }
}
