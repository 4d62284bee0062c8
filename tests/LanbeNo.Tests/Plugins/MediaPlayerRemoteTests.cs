using System.Diagnostics;
using System.IO;
using System.Threading;
using iTunesLib;
using LanbeNo.Tests.Platform;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Services;
using Prism.Events;
using Xunit;

namespace LanbeNo.Tests.Plugins
{
    public class MediaPlayerRemoteTests
    {
        [Fact]
        public void ACallStopsThePlayingPlayerAndTheEndOfCallsResumesIt()
        {
            ProgramPlatform.Start();
            ProgramEntry.Start("LanbeNo.Ui.Media.Remotes.ITunes.dll", "Interop.iTunesLib.dll");
            // The iTunes remote connects only while a process named iTunes runs.
            var program = Path.Combine(ProgramPlatform.Folder, "iTunes");
            File.Copy("/bin/sleep", program, true);
            var itunes = Process.Start(new ProcessStartInfo(program, "60") { UseShellExecute = false });
            try
            {
                var player = new iTunesApp();
                player.Play();
                using (var client = new ClientService(new EventAggregator(), new MonitorService(), null))
                {
                    var service = client.MediaplayerService;
                    Assert.True(SpinWait.SpinUntil(() => service.MediaState == MediaPlayerState.Playing, 10000));

                    service.Stop();
                    Assert.True(SpinWait.SpinUntil(() => player.PlayerState == ITPlayerState.ITPlayerStateStopped, 5000));

                    // Stop records the players it paused just after pausing them; Play is repeated
                    // until it finds that record.
                    Assert.True(SpinWait.SpinUntil(() =>
                    {
                        service.Play();
                        return SpinWait.SpinUntil(() => player.PlayerState == ITPlayerState.ITPlayerStatePlaying, 100);
                    }, 5000));
                }
            }
            finally
            {
                itunes.Kill();
                itunes.Dispose();
            }
        }
    }
}
