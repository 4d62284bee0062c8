using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using LanbeNo.Tests.Platform;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Services;
using Xunit;

namespace LanbeNo.Tests.Services
{
    public class HealthServiceTests
    {
        private sealed class Notifications : INotificationService
        {
            public readonly List<string> Shown = new List<string>();
            public bool Show(NotificationLevel level, string message) { Shown.Add(level + ":" + message); return true; }
            public void Error(string message) => Shown.Add("Error:" + message);
            public void Warn(string message) => Shown.Add("Warn:" + message);
            public void Info(string message) => Shown.Add("Info:" + message);
            public void NotifyNotImplemented(string message = null, [CallerMemberName] string memberName = null) { }
        }

        private static HealthReport Report(string id, HealthStatus state) => new HealthReport(id) { State = state };

        [Fact]
        public void DomainShowsTheWorstReportAndOnlyChangesAreAnnounced()
        {
            ProgramPlatform.Start();
            var notifications = new Notifications();
            var health = new HealthService(notifications);
            var changes = 0;
            health.HealthStatusChanged += (s, e) => changes++;

            health.PreRegisterDomain("Headset", "My headset");
            // Pre-registering only stores the title; the domain is not listed until a report
            // arrives.
            Assert.False(health.HasDomains);

            health.SetHealthState("Headset", Report("battery", HealthStatus.Ok));
            // Passing true raises a notification for this report.
            health.SetHealthState("Headset", Report("range", HealthStatus.Error), true);
            // An identical repeat changes nothing, so it neither counts as a change nor notifies
            // again.
            health.SetHealthState("Headset", Report("range", HealthStatus.Error), true);

            var domain = health.Domains.Single();
            Assert.Equal("My headset", domain.Title);
            // The domain shows its worst report, Error over Ok.
            Assert.Equal(HealthStatus.Error, domain.Status);
            // One change for the first report and one for the Error; the repeat adds none.
            Assert.Equal(2, changes);
            Assert.Equal(new List<string> { "Error:" }, notifications.Shown);

            // Clearing removes the domain and counts as a change.
            health.ClearDomain("Headset");
            Assert.Equal(3, changes);
            Assert.False(health.HasDomains);
        }

        [Fact]
        public void DomainDropsTheStateOfRemovedReports()
        {
            ProgramPlatform.Start();
            var domain = new HealthDomain("Headset");
            domain.SetHealthState(Report("battery", HealthStatus.Ok));
            domain.SetHealthState(Report("range", HealthStatus.Error));

            domain.RemoveHealthItem("range");
            // Removing a report recomputes the status from the reports that remain.
            Assert.Equal(HealthStatus.Ok, domain.Status);

            domain.SetHealthState(Report("range", HealthStatus.Error));
            domain.Clear();
            // Clear drops every report, leaving the status Unknown and no error.
            Assert.Equal(HealthStatus.Unknown, domain.Status);
            Assert.False(domain.HasError);
        }
    }
}
