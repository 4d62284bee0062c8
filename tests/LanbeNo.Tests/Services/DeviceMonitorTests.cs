using System.Net;
using System.Threading;
using System.Threading.Tasks;
using LanbeNo.Tests.Platform;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Services;
using Welnolin;
using Welnolin.LanbeNo;
using Welnolin.LanbeNo.Sessions;
using Xunit;

namespace LanbeNo.Tests.Services
{
    public class DeviceMonitorTests
    {
        [Fact]
        public async Task StartsTheMonitorOfAnAddressAndTakesItsPresenceAndGroupMonitors()
        {
            var log = ProgramPlatform.Start().GetLogWriter("Tests");
            using (var server = new WPServer.WPServer())
            using (var context = WPPlatform.CreateContext(log, new WPPlatformSettings { RemoteUri = server.WebSocketUri }))
            using (var monitor = new DeviceMonitor("u1"))
            {
                // The connection must be open and the session active before the monitor can start.
                Assert.True(await context.Connection.OpenAsync(new NetworkCredential("anna", "secret")));
                Assert.True((await context.Session.StartAsync(new WPSessionStartOptions())).Result);

                Assert.True(await monitor.StartAsync(context));
                // The presence and group monitors are attached after StartAsync returns, so poll
                // for up to 5 s.
                for (var i = 0; i < 100 && (monitor.PresenceMonitor == null || monitor.GroupMonitor == null); i++)
                    Thread.Sleep(50);

                Assert.NotNull(monitor.PresenceMonitor);
                Assert.NotNull(monitor.GroupMonitor);
                // With both monitors attached against this server, the address reports
                // PartiallyOnline rather than fully online.
                Assert.Equal(OnlineState.PartiallyOnline, monitor.OnlineStatus);
            }
        }
    }
}
