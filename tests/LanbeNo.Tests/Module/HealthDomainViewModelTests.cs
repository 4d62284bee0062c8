using System.Linq;
using LanbeNo.Tests.Platform;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Services;
using ModuleMainWindow.Health;
using Xunit;
using Resources = LanbeNo.Ui.Infrastructure.Properties.Resources;

namespace LanbeNo.Tests.Module
{
    public class HealthDomainViewModelTests
    {
        /// <summary>
        /// Every report is Ok, so only the id decides the order.
        /// </summary>
        private static HealthReport Report(string id) => new HealthReport(id) { State = HealthStatus.Ok };

        [Fact]
        public void KnownDomainsGetTheirTitleAndKeepTheirItemsInFixedOrder()
        {
            ProgramPlatform.Start();
            var domain = new HealthDomain("SoftphoneStatus");
            domain.SetHealthState(Report("Lines"));
            domain.SetHealthState(Report("SoftphoneEnabled"));
            domain.SetHealthState(Report("Other"));

            var viewModel = new HealthDomainViewModel(domain);
            // The "SoftphoneStatus" domain takes the Softphone title.
            Assert.Equal(Resources.Softphone, viewModel.Title);
            // Unknown ids come first, then known ids in their fixed order, whatever order they
            // were added in.
            Assert.Equal(new[] { "Other", "SoftphoneEnabled", "Lines" }, viewModel.Items.Select(i => i.ObjectId));

            // A report added later is placed by the same rule when the page marks the domain modified.
            domain.SetHealthState(Report("AudioTransport"));
            viewModel.SetModified(true);
            Assert.Equal(new[] { "Other", "SoftphoneEnabled", "AudioTransport", "Lines" }, viewModel.Items.Select(i => i.ObjectId));

            var audio = new HealthDomain("AudioDevices");
            audio.SetHealthState(Report("audioDeviceAudioRinger"));
            audio.SetHealthState(Report("audioDeviceAudioPlayback"));
            audio.SetHealthState(Report("audioDeviceAudioCapture"));
            // Audio devices order as playback, capture, ringer, regardless of the order added.
            Assert.Equal(new[] { "audioDeviceAudioPlayback", "audioDeviceAudioCapture", "audioDeviceAudioRinger" },
                new HealthDomainViewModel(audio).Items.Select(i => i.ObjectId));
        }
    }
}
