using System;
using System.Collections.Generic;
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
using Welnolin.LanbeNo.Monitoring.Filters;
using Welnolin.LanbeNo.Presence;
using Welnolin.LanbeNo.Security;
using Welnolin.LanbeNo.Sessions;
using Welnolin.LanbeNo.Softphone;
using Welnolin.LanbeNo.Telephony;
using Xunit;

namespace LanbeNo.Tests.Sdk
{
    /// <summary>
    /// Jobs 3-13 and 31-36 through the client library against the server stand-in on 127.0.0.1,
    /// logged on as the users of its data file.
    /// </summary>
    public class ServerJobTests : IDisposable
    {
        private readonly WPServer.WPServer m_Server = new WPServer.WPServer();
        private readonly List<WPContext> m_Contexts = new List<WPContext>();

        public void Dispose()
        {
            foreach (var context in m_Contexts)
            {
                context.Connection.CloseAsync().Wait(2000);
                context.Dispose();
            }
            m_Server.Dispose();
        }

        private async Task<WPContext> OpenAsync(string user = "anna", string password = "secret", bool webSocket = false)
        {
            var log = ProgramPlatform.Start().GetLogWriter("Tests")["Sdk"];
            var context = WPPlatform.CreateContext(log, new WPPlatformSettings { RemoteUri = webSocket ? m_Server.WebSocketUri : m_Server.HttpUri });
            m_Contexts.Add(context);
            var open = await context.Connection.OpenAsync(new NetworkCredential(user, password));
            Assert.True(open, open.Code + " " + open.DetailedText);
            return context;
        }

        private async Task<WPContext> StartAsync(string user = "anna", bool webSocket = false)
        {
            var context = await OpenAsync(user, webSocket: webSocket);
            var session = await context.Session.StartAsync(new WPSessionStartOptions());
            Assert.True(session.Result, session.ToString());
            return context;
        }

        private static Task<WPOutput<MMonitor>> MonitorAsync(WPContext context, string target, params MonitorFilter[] filters)
        {
            return context.Session.Current.Monitoring.StartMonitorAsync(new[] { new MonitorTarget(new Uri(target)) }, filters.Length == 0 ? null : filters);
        }

        private static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 200 && !condition(); i++)
                Thread.Sleep(50);
            Assert.True(condition());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task ConnectsAndStartsSession(bool webSocket)
        {
            var context = await StartAsync(webSocket: webSocket);

            Assert.Equal("s1", context.Session.Current.ObjectId);
            Assert.Equal("u1", context.Session.Current.IdentityDataObject.ObjectId);
        }

        [Fact]
        public async Task LogsOnAgainRightAfterLoggingOff()
        {
            var first = await StartAsync("erik");
            Assert.True(await first.Session.Current.StopAsync());
            await first.Connection.CloseAsync();

            var again = await StartAsync("erik");

            Assert.Equal("u2", again.Session.Current.IdentityDataObject.ObjectId);
        }

        [Fact]
        public async Task DiscoversTheChannels()
        {
            using (var discovery = (IDisposable)WPPlatform.CreateDiscovery(ProgramPlatform.Start().GetLogWriter("Tests")["Sdk"]))
            {
                var found = await ((WPDiscovery)discovery).QueryCandidatesAsync(new Uri("http://127.0.0.1:" + m_Server.Port), CancellationToken.None);

                Assert.True(found.Item1, found.Item1.ToString());
                // The platform has no web sockets here, so only the long-polling channel is a candidate.
                Assert.Equal(new[] { m_Server.HttpUri }, found.Item2.Select(c => c.RemoteUri));
            }
        }

        [Fact]
        public async Task SearchesTheDirectoryAndResolvesANumber()
        {
            var context = await StartAsync();

            var found = await context.Core.SearchAsync(new SearchArgs { Text = "berg" });
            var first = await context.Core.SearchAsync(new SearchArgs { Text = "berg", MaxRows = 1 });
            var contacts = await context.Core.SearchAsync(new SearchArgs { PhoneNumber = "900", Classes = new[] { "contact" } });
            var none = await context.Core.SearchAsync(new SearchArgs { Text = "nobody" });
            var maria = await context.Core.QueryDataObjectAsync(new Uri("tel:+4611203"));
            var anna = (await context.Core.QueryDataObjectAsync(new Uri("user:u1"))).Value.AsUser();

            Assert.Equal(new[] { "Anna Berg", "Erik Berg" }, found.Value.Select(e => e.CommonName));
            Assert.True(first.Value.HasMore);
            Assert.Equal("Support", contacts.Value.Single().CommonName);
            Assert.False(none.Result);
            Assert.Equal("Maria Holm", maria.Value.CommonName);
            using (var picture = await ProgramPlatform.Start().CreateWebReader().ReadAsync(anna.ProfilePictureUri))
                Assert.Equal("image/png", picture.ContentType);
        }

        [Fact]
        public async Task MonitorSeesTheOwnerOfAButtonChangePresenceAndClearIt()
        {
            var context = await StartAsync("erik");
            await context.Session.Current.Monitoring.StartMonitorAsync(new[] { new MonitorTarget(new Uri("tel:+4611201")), new MonitorTarget(new Uri("tel:+4611202")) });
            WaitFor(() => context.Objects.GetAll<MPresenceMonitor>(p => p.Status == PresenceStatus.Online).Count == 2);
            var erik = context.Objects.GetAll<MPresenceMonitor>().Single(p => p.Master.Extension == "+4611202");
            var anna = context.Objects.GetAll<MPresenceMonitor>().Single(p => p.Master.Extension == "+4611201");

            var button = (await context.Core.QueryDataObjectsAsync<ActivityButtonDataObject>()).Value.Single();
            Assert.True(await button.ActivateAsync());
            WaitFor(() => erik.Status == PresenceStatus.Busy && erik.Title == "Meeting");
            Assert.Equal(PresenceStatus.Online, anna.Status);

            Assert.True(await erik.ClearPresenceAsync());
            WaitFor(() => erik.Status == PresenceStatus.Online);
            Assert.False(await MonitorAsync(context, "tel:+4699999"));
        }

        [Fact]
        public async Task CreatesUpdatesAndDeletesADataObjectSeenByItsMonitor()
        {
            var context = await StartAsync();
            await MonitorAsync(context, "user:u1", new DataObjectMonitorFilter("contact"));
            WaitFor(() => context.Objects.GetAll<MDataObjectMonitor>().Count == 1);
            var events = new List<string>();
            var monitor = context.Objects.GetAll<MDataObjectMonitor>().Single();
            monitor.DataObjectCreated += (m, o) => events.Add("created " + o.CommonName);
            monitor.DataObjectUpdated += (m, o) => events.Add("updated " + o.CommonName);
            monitor.DataObjectDeleted += (m, o) => events.Add("deleted " + o.ObjectId);

            var contact = context.Core.CreateDataObjectInstance("contact");
            contact.SetString("cn", "Nils Ek");
            Assert.True(await context.Core.CreateDataObjectAsync(contact));
            WaitFor(() => events.Contains("created Nils Ek"));
            var stored = (await context.Core.QueryDataObjectsAsync("contact")).Value.Single(c => c.CommonName == "Nils Ek");
            stored.SetString("cn", "Nils Eklund");
            Assert.True(await stored.UpdateAsync());
            WaitFor(() => events.Contains("updated Nils Eklund"));
            Assert.True(await stored.DeleteAsync());
            WaitFor(() => events.Contains("deleted " + stored.ObjectId));

            Assert.DoesNotContain((await context.Core.QueryDataObjectsAsync("contact")).Value, c => c.ObjectId == stored.ObjectId);
        }

        [Fact]
        public async Task MakesCallOnSoftphoneLineAndHangsUp()
        {
            var context = await StartAsync("erik");
            WaitFor(() => context.Session.Softphone.Lines.Count == 1);

            Assert.True(await context.Session.Softphone.Lines[0].MakeCallAsync(new Uri("tel:+4611900")));
            WaitFor(() => context.Objects.GetAll<SPCallParty>(p => p.Origin == SPCallOrigin.Remote && p.State == SPCallState.Connected).Count == 1);
            var party = context.Objects.GetAll<SPCallParty>().Single(p => p.Origin == SPCallOrigin.Remote);
            Assert.Equal("Support", party.DisplayName);

            Assert.True(await party.DisconnectAsync());
            WaitFor(() => party.State == SPCallState.Disconnected);
        }

        [Fact]
        public async Task LogsOnAndOffGroupsAndReadsTheGroupsVoicemailAndHistory()
        {
            var context = await StartAsync();
            await MonitorAsync(context, "user:u1");
            WaitFor(() => context.Objects.GetAll<TGroupMembership>(m => m.Status != null && m.MemberCount == 3).Count == 1);
            var groups = context.Objects.GetAll<MTGroupMonitor>().Single();
            var master = context.Objects.GetAll<MMasterMonitor>().Single();
            var membership = groups.GetAllGroupMemberships().Single();
            Assert.Equal("gm1", membership.Status.ModeId);
            Assert.False(membership.LoggedOn);

            Assert.True(await groups.LogonAllGroups());
            WaitFor(() => master.LoggedOn && membership.LoggedOn);
            Assert.True(await membership.LogoffAsync());
            WaitFor(() => !master.LoggedOn && !membership.LoggedOn);

            var group = DataObjectContext.WithPointOfView(context.Core.CreateDataObjectReference("telephony-group", membership.GroupId));
            Assert.Equal(new[] { "vm3" }, (await context.Core.QueryDataObjectsAsync("message", group)).Value.Select(m => m.ObjectId));
            Assert.Equal(new[] { "h1" }, (await context.Core.QueryDataObjectsAsync("call-history", group)).Value.Select(m => m.ObjectId));
        }

        [Fact]
        public async Task ListsArchivesForwardsAndDownloadsVoicemail()
        {
            var context = await StartAsync();
            var messages = (await context.Core.QueryDataObjectsAsync<MessageDataObject>()).Value;
            Assert.Equal(new[] { "vm1", "vm2" }, messages.Select(m => m.ObjectId));
            var message = messages[0];

            Assert.True(await message.ArchiveAsync());
            Assert.True(await message.ForwardAsync(context.Core.CreateDataObjectReference("user", "u2")));

            Assert.Equal(MessageStatus.Archived, (await context.Core.QueryDataObjectsAsync<MessageDataObject>()).Value[0].Status);
            // (Over a web socket: the client's HTTP connections to a server are two, each held by a poll.)
            var erik = await StartAsync("erik", webSocket: true);
            Assert.Equal("+4611202", (await erik.Core.QueryDataObjectsAsync<MessageDataObject>()).Value.Single().From);
            using (var audio = await ProgramPlatform.Start().CreateWebReader().ReadAsync(message.LocationUri))
                Assert.Equal("audio/wav", audio.ContentType);
        }

        [Fact]
        public async Task KeepsTheScheduleAndActivatesARoute()
        {
            var context = await StartAsync();
            var schedule = await context.Core.GetWorkScheduleAsync();
            Assert.Equal("Office hours", schedule.Value.Schemas.Single().Name);

            schedule.Value.Schemas.Single().Name = "Late shift";
            Assert.True(await context.Core.PostWorkScheduleAsync(schedule.Value));
            var routes = (await context.Core.QueryDataObjectsAsync<TelephonyRouteDataObject>()).Value;
            Assert.True(await routes.Single(r => !r.Active).ActivateAsync());

            Assert.Equal("Late shift", (await context.Core.GetWorkScheduleAsync()).Value.Schemas.Single().Name);
            Assert.Equal(new[] { false, true }, (await context.Core.QueryDataObjectsAsync<TelephonyRouteDataObject>()).Value.Select(r => r.Active));
        }

        [Fact]
        public async Task LoadsSavesAndDeletesPlannedCallConfig()
        {
            var context = await StartAsync();
            var index = await context.Core.QueryDataObjectAsync(context.Core.CreateDataObjectReference("config", "wp_planned_calls_chunks_config"));
            Assert.Contains("wp_planned_calls_chunk_0", index.Value.AsConfig().Value);

            var chunk = context.Core.CreateDataObjectInstance("config").AsConfig();
            chunk.Key = "wp_planned_calls_chunk_1";
            chunk.Value = "{}";
            Assert.True(await chunk.UpdateAsync());
            var saved = (await context.Core.QueryDataObjectsAsync<ConfigDataObject>()).Value.Single(c => c.Key == chunk.Key);
            Assert.True(await saved.DeleteAsync());

            Assert.Equal(2, (await context.Core.QueryDataObjectsAsync<ConfigDataObject>()).Value.Count);
        }

        [Fact]
        public async Task ChangesPasswordAndPinAndRefusesWrongOnes()
        {
            var context = await StartAsync(webSocket: true);

            Assert.Equal(ErrorCode.InvalidLogin, (await context.Security.ChangeUserPasswordAsync("guess", "new1")).Code);
            Assert.True(await context.Security.ChangeUserPasswordAsync("secret", "new1"));
            Assert.Equal(ErrorCode.InvalidLogin, (await context.Security.ChangeUserPINAsync("secret", "5678")).Code);
            Assert.True(await context.Security.ChangeUserPINAsync("1234", "5678"));

            await OpenAsync("anna", "new1");
        }

        [Fact]
        public async Task ResetsAForgottenPassword()
        {
            var log = ProgramPlatform.Start().GetLogWriter("Tests")["Sdk"];
            using (var context = WPPlatform.CreateContext(log, new WPPlatformSettings { RemoteUri = m_Server.HttpUri }))
            {
                var reset = await context.Security.ResetAsync(SecurityIntent.UserPassword, "erik");
                Assert.True(reset, reset.Code + " " + reset.DetailedText);
            }

            using (var context = WPPlatform.CreateContext(log, new WPPlatformSettings { RemoteUri = m_Server.HttpUri }))
                Assert.Equal(ErrorCode.Unauthorized, (await context.Connection.OpenAsync(new NetworkCredential("erik", "secret"))).Code);
        }
    }
}
