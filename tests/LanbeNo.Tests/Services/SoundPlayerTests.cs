/*
 * Plays a short wave file through the default communications playback device and waits until the
 * player reports Completed. It then prepares a second file on the same player and checks that the
 * new URI is taken and the status returns to Prepared.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LanbeNo.Tests.Platform;
using PlayerState = LanbeNo.Ui.Infrastructure.PlayerState;
using LanbeNo.Ui.Services;
using Welnolin.Media;
using Xunit;

namespace LanbeNo.Tests.Services
{
    public class SoundPlayerTests
    {
        [Fact]
        public async Task PrepareTakesANewFileAfterAPlaybackCompleted()
        {
            var device = ProgramPlatform.Start().Media.GetDefaultMediaDevice(MediaDeviceKind.AudioPlayback, MediaDeviceRole.Communications);
            var login = new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Media", "wp_login.wav"));
            var busy = new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Media", "wp_call_busy.wav"));
            using (var player = new SoundPlayer(new[] { device }))
            {
                player.Prepare(login);
                Assert.True(await player.PlayAsync());
                // A finished PlayAsync is not taken as the end of playback; the status is polled
                // for up to ten seconds until the player itself reports Completed.
                Assert.True(SpinWait.SpinUntil(() => player.Status == PlayerState.Completed, 10000));

                // This Prepare comes after a completed playback, which is the case under test: the
                // player must accept a new file from that state.
                player.Prepare(busy);
                Assert.Equal(busy, player.FileUri);
                Assert.Equal(PlayerState.Prepared, player.Status);
            }
        }
    }
}
