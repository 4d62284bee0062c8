using System.Collections.Generic;
using LanbeNo.Tests.Platform;
using LanbeNo.Ui.Services;
using Xunit;

namespace LanbeNo.Tests.Services
{
    public class PlannedCallServiceTests
    {
        [Fact]
        public void StaysStoppedAndDisabledWhileTheSettingIsOff()
        {
            ProgramPlatform.Start();
            using (var service = new PlannedCallService<object>())
            {
                var changes = new List<string>();
                service.PropertyChanged += (s, e) => changes.Add(e.PropertyName);

                service.Start();

                Assert.False(service.IsStarted);
                Assert.False(service.Enabled);
                // With the setting off, Start sets IsStarted, then disables the service and stops
                // it again, so IsStarted is announced twice.
                Assert.Equal(new[] { "IsStarted", "Enabled", "IsStarted" }, changes);
            }
        }
    }
}
