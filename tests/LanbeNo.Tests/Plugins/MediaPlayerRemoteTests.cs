using System.Diagnostics;
using System.IO;
using System.Threading;
using iTunesLib;
using LanbeNo.Tests.Platform;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Services;
using Prism.Events;
using WMPLib;
using Xunit;

namespace LanbeNo.Tests.Plugins
{
    public class MediaPlayerRemoteTests
    {
        [Fact]
        public void TwoCallsStopThePlayingPlayersAndTheEndOfBothResumesThem()
        {
            ProgramPlatform.Start();
            using var plugins = ProgramEntry.Start("LanbeNo.Ui.Media.Remotes.ITunes.dll", "Interop.iTunesLib.dll", "LanbeNo.Ui.Media.Remotes.WindowsMediaPlayer.dll", "Interop.WMPLib.dll");
            // The iTunes remote connects only while a process named iTunes runs.
            var program = Path.Combine(ProgramPlatform.Folder, "iTunes");
            File.Copy("/bin/sleep", program, true);
            var itunes = Process.Start(new ProcessStartInfo(program, "60") { UseShellExecute = false });
            try
            {
                var player = new iTunesApp();
                var wmp = new WindowsMediaPlayer();
                using (var client = new ClientService(new EventAggregator(), new MonitorService(), null))
                {
                    var service = client.MediaplayerService;
                    // The remotes load each on its own: one player plays until the service sees it.
                    player.Play();
                    Assert.True(SpinWait.SpinUntil(() => service.MediaState == MediaPlayerState.Playing, 10000));
                    player.Pause();
                    wmp.play();
                    Assert.True(SpinWait.SpinUntil(() => service.MediaState == MediaPlayerState.Playing, 10000));
                    player.Play();

                    // Each call's window stops the players; the second call finds none playing.
                    service.Stop();
                    Assert.True(SpinWait.SpinUntil(() => player.PlayerState == ITPlayerState.ITPlayerStateStopped && wmp.playState == WMPPlayState.wmppsStopped, 5000));
                    service.Stop();
                    Assert.Equal(MediaPlayerState.Stopped, service.MediaState);

                    // Stop records the players it paused just after pausing them; Play is repeated
                    // until it finds that record.
                    Assert.True(SpinWait.SpinUntil(() =>
                    {
                        service.Play();
                        return SpinWait.SpinUntil(() => player.PlayerState == ITPlayerState.ITPlayerStatePlaying && wmp.playState == WMPPlayState.wmppsPlaying, 100);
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
