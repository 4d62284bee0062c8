using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using LanbeNo.Tests.Platform;
using Welnolin;
using Welnolin.LanbeNo;
using Welnolin.LanbeNo.Core;
using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.DataObjects.Classes;
using Welnolin.LanbeNo.Monitoring;
using Welnolin.LanbeNo.Presence;
using Welnolin.LanbeNo.Sessions;
using Welnolin.LanbeNo.Softphone;
using Xunit;

namespace LanbeNo.Tests.Sdk
{
    /// <summary>
    /// Jobs 31-36 through the client library against the server stand-in on 127.0.0.1.
    /// </summary>
    public class ServerJobTests : IDisposable
    {
        private readonly WPServer.WPServer m_Server = new WPServer.WPServer();
        private WPContext m_Context;

        public void Dispose()
        {
            m_Context?.Connection.CloseAsync().Wait(2000);
            m_Context?.Dispose();
            m_Server.Dispose();
        }

        private async Task<WPSession> StartAsync(bool webSocket = false)
        {
            var log = ProgramPlatform.Start().GetLogWriter("Tests")["Sdk"];
            m_Context = WPPlatform.CreateContext(log, new WPPlatformSettings { RemoteUri = webSocket ? m_Server.WebSocketUri : m_Server.HttpUri });
            var open = await m_Context.Connection.OpenAsync(new NetworkCredential("anna", "secret"));
            Assert.True(open, open.Code + " " + open.DetailedText);
            var session = await m_Context.Session.StartAsync(new WPSessionStartOptions());
            Assert.True(session.Result, session.ToString());
            return session.Value;
        }

        private static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(50);
            Assert.True(condition());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task ConnectsAndStartsSession(bool webSocket)
        {
            var session = await StartAsync(webSocket);

            Assert.Equal("s1", session.ObjectId);
            Assert.Equal("u1", session.IdentityDataObject.ObjectId);
        }

        [Fact]
        public async Task SearchesTheDirectory()
        {
            await StartAsync();

            var found = await m_Context.Core.SearchAsync(new SearchArgs { Text = "berg" });
            var none = await m_Context.Core.SearchAsync(new SearchArgs { Text = "nobody" });

            Assert.Equal(new[] { "Anna Berg", "Erik Berg" }, found.Value.Select(e => e.CommonName));
            Assert.False(none.Result);
        }

        [Fact]
        public async Task MonitorSeesPresenceChangeAndClear()
        {
            var session = await StartAsync();
            var monitor = await session.Monitoring.StartMonitorAsync(new[] { new MonitorTarget(new Uri("user:u1")) });
            WaitFor(() => m_Context.Objects.GetAll<MPresenceMonitor>(p => p.Status == PresenceStatus.Online).Count == 1);
            var presence = m_Context.Objects.GetAll<MPresenceMonitor>().Single();

            var buttons = await m_Context.Core.QueryDataObjectsAsync<ActivityButtonDataObject>();
            Assert.True(await buttons.Value.Single().ActivateAsync());
            WaitFor(() => presence.Status == PresenceStatus.Away);

            Assert.True(await presence.ClearPresenceAsync());
            WaitFor(() => presence.Status == PresenceStatus.Online);
        }

        [Fact]
        public async Task CreatesAndQueriesDataObject()
        {
            await StartAsync();
            var contact = m_Context.Core.CreateDataObjectInstance("contact");
            contact.SetString("cn", "Nils Ek");

            Assert.True(await m_Context.Core.CreateDataObjectAsync(contact));
            var contacts = await m_Context.Core.QueryDataObjectsAsync("contact");

            Assert.Contains("Nils Ek", contacts.Value.Select(c => c.GetStringSafe("cn")));
        }

        [Fact]
        public async Task MakesCallOnSoftphoneLineAndHangsUp()
        {
            m_Server.Softphone = true;
            await StartAsync();
            WaitFor(() => m_Context.Session.Softphone.Lines.Count == 1);

            Assert.True(await m_Context.Session.Softphone.Lines[0].MakeCallAsync(new Uri("tel:+4611202")));
            WaitFor(() => m_Context.Objects.GetAll<SPCallParty>(p => p.State == SPCallState.Connected).Count == 1);
            var party = m_Context.Objects.GetAll<SPCallParty>().Single();

            Assert.True(await party.DisconnectAsync());
            WaitFor(() => party.State == SPCallState.Disconnected);
        }

        [Fact]
        public async Task LogsOnAndOffAllGroups()
        {
            var session = await StartAsync();
            await session.Monitoring.StartMonitorAsync(new[] { new MonitorTarget(new Uri("user:u1")) });
            WaitFor(() => m_Context.Objects.GetAll<MTGroupMonitor>().Count == 1);
            var groups = m_Context.Objects.GetAll<MTGroupMonitor>().Single();
            var master = m_Context.Objects.GetAll<MMasterMonitor>().Single();

            Assert.True(await groups.LogonAllGroups());
            WaitFor(() => master.LoggedOn);
            Assert.True(await groups.LogoffAllGroups());
            WaitFor(() => !master.LoggedOn);
        }

        [Fact]
        public async Task ChangesPasswordAndRefusesAWrongOne()
        {
            await StartAsync();

            var wrong = await m_Context.Security.ChangeUserPasswordAsync("guess", "new1");
            Assert.Equal(ErrorCode.InvalidLogin, wrong.Code);

            Assert.True(await m_Context.Security.ChangeUserPasswordAsync("secret", "new1"));
            Assert.Equal("new1", m_Server.Password);
        }
    }
}
