using System.Linq;
using System.Threading;
using LanbeNo.Tests.Platform;
using LanbeNo.Tests.Plugins;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Services;
using ModuleMainWindow;
using Prism.Events;
using Welnolin.IO;
using Xunit;

namespace LanbeNo.Tests.Services
{
    /// <summary>
    /// Feedback with the logs: the feedback form's view model sends through 001's
    /// LogService to the address in the configuration, here the log receiver stand-in.
    /// </summary>
    public class FeedbackUploadTests
    {
        [Fact]
        public void AFeedbackWithItsLogsArrivesAtTheConfiguredLogService()
        {
            ProgramPlatform.Start();
            // ClientService's services find the program's folder from the entry assembly, which the
            // test domain lacks: give it one, with no plug-ins beside it.
            using var program = ProgramEntry.Start();
            ConfigurationStorageSection section = global::Welnolin.Platform.Current.Configuration.GetSubSection("LogService");
            var property = typeof(ModuleMainWindowModule).GetProperty(nameof(ModuleMainWindowModule.Client));
            using (var receiver = new LogReceiver.LogReceiver())
            using (var client = new ClientService(new EventAggregator(), new MonitorService(), null))
            using (var completed = new ManualResetEventSlim())
            {
                section.Set("Url", receiver.Uri.ToString());
                // Set by ModuleMainWindowModule.Initialize in the program.
                property.SetValue(null, client);
                try
                {
                    client.EventAggregator.GetEvent<FeedbackCompletedEvent>().Subscribe(e => completed.Set(), ThreadOption.PublisherThread, true);
                    var feedback = new FeedbackViewModel { Description = "The headset rings twice" };
                    feedback.UploadLogCommand.Execute();

                    Assert.True(completed.Wait(30000), feedback.ErrorDescription);
                    var upload = receiver.Received.Single(r => r.Action == "upload");
                    Assert.Equal("The headset rings twice", upload.Headers["X-Welnolin-userDescription"]);
                    Assert.True(upload.Headers.ContainsKey("X-Welnolin-ProcessUpTime"));
                    Assert.Contains("CLR version", upload.Body);
                }
                finally
                {
                    property.SetValue(null, null);
                    section.Remove("Url");
                }
            }
        }
    }
}
