/*
 * Runs the client library's jobs against a WPServer created anew for each test, since xUnit builds
 * a new class instance per test. OpenAsync creates a context for a user, records it for Dispose
 * and logs on, over long polling or a web socket. StartAsync adds a session on top. MonitorAsync,
 * Party and WaitFor are the shared steps the tests build on. Server changes are checked by polling
 * the context's objects with WaitFor, because they arrive as notifications and not as return
 * values. Dispose closes each recorded context, waiting up to 2 seconds each, and then stops the
 * server.
 */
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
    /// The server library's jobs (session, search, monitoring, data objects, telephony, security)
    /// and the pages' data behind them, through the client library against the server stand-in
    /// on 127.0.0.1, logged on as the users of its data file.
    /// </summary>
    public class ServerJobTests : IDisposable
    {
        /// <summary>
        /// One server per class instance, and so one per test. Changes made in one test are not
        /// seen in another.
        /// </summary>
        private readonly WPServer.WPServer m_Server = new WPServer.WPServer();
        private readonly List<WPContext> m_Contexts = new List<WPContext>();

        public void Dispose()
        {
            foreach (var context in m_Contexts)
            {
                // A close that hangs is not waited on beyond 2 seconds, so one stuck context can't
                // block the server's disposal.
                context.Connection.CloseAsync().Wait(2000);
                context.Dispose();
            }
            m_Server.Dispose();
        }

        /// <summary>
        /// Every context is recorded before it opens, so Dispose also closes contexts whose log-on
        /// failed. A failed open reports its code and detailed text in the assert message.
        /// </summary>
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
            // No filters are passed as null and not as an empty array.
            return context.Session.Current.Monitoring.StartMonitorAsync(new[] { new MonitorTarget(new Uri(target)) }, filters.Length == 0 ? null : filters);
        }

        /// <summary>
        /// Erik calls Maria from his soft-phone; returns her party of the ringing call. (Both over
        /// web sockets: the client's HTTP connections to a server are two, each held by a poll.)
        /// </summary>
        private async Task<(WPContext Erik, WPContext Maria, SPCallParty Ringing)> CallMariaAsync()
        {
            var erik = await StartAsync("erik", webSocket: true);
            var maria = await StartAsync("maria", webSocket: true);
            // Each soft-phone has one line before the call is made from Erik's.
            WaitFor(() => erik.Session.Softphone.Lines.Count == 1 && maria.Session.Softphone.Lines.Count == 1);
            var made = await erik.Session.Softphone.Lines[0].MakeCallAsync(new Uri("tel:+4611203"));
            Assert.True(made, made.ToString());
            // Party is null until Maria's call object appears, so the null-conditional keeps the
            // poll from throwing.
            WaitFor(() => Party(maria, SPCallOrigin.Local)?.State == SPCallState.Ringing);
            return (erik, maria, Party(maria, SPCallOrigin.Local));
        }

        private static SPCallParty Party(WPContext context, SPCallOrigin origin)
        {
            // Returns the first party of that origin in the context's objects, or null if there is
            // none.
            return context.Objects.GetAll<SPCallParty>(p => p.Origin == origin).FirstOrDefault();
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls up to 200 times 50 ms, about 10 seconds. The final assert tests the condition
            // once more, so a late success still passes.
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

            // Anna's log-on gets session s1 and the user object u1 from the server's data.
            Assert.Equal("s1", context.Session.Current.ObjectId);
            Assert.Equal("u1", context.Session.Current.IdentityDataObject.ObjectId);
        }

        [Fact]
        public async Task QueriesTwoObjectsEachFromItsOwnPointOfViewAtOnce()
        {
            var context = await StartAsync();
            var erik = context.Core.CreateDataObjectReference("user", "u2");
            var maria = context.Core.CreateDataObjectReference("user", "u3");

            // Both queries are in flight together. Each must come back with its own object from
            // its own point of view: u2, then u3, in the order given.
            var both = await Task.WhenAll(
                context.Core.QueryDataObjectAsync(erik, DataObjectContext.WithPointOfView(erik)),
                context.Core.QueryDataObjectAsync(maria, DataObjectContext.WithPointOfView(maria)));

            Assert.Equal(new[] { "u2", "u3" }, both.Select(o => o.Value.ObjectId));
        }

        [Fact]
        public async Task KeepsAnEditMadeWhileAnUpdateIsBeingSent()
        {
            var context = await StartAsync();
            var config = (await context.Core.QueryDataObjectsAsync<ConfigDataObject>()).Value[0];

            config.Value = "[]";
            // The value is changed again while the update is still on its way. Once the update
            // completes, the object must still count as modified, because "[{}]" was not sent.
            var update = config.UpdateAsync();
            config.Value = "[{}]";

            Assert.True(await update);
            Assert.True(config.IsModified);
        }

        [Fact]
        public async Task SavesAndLoadsAnEmptySchedule()
        {
            var context = await StartAsync();
            var schedule = (await context.Core.GetWorkScheduleAsync()).Value;
            schedule.Schemas = new List<WorkSchedule.Schema>();
            Assert.True(await context.Core.PostWorkScheduleAsync(schedule));

            // The load runs on a worker with a 10-second limit, so a load that never completes
            // fails the test instead of hanging it.
            var load = Task.Run(() => context.Core.GetWorkScheduleAsync());

            Assert.True(load.Wait(10000));
            Assert.Empty(load.Result.Value.Schemas);
        }

        [Fact]
        public async Task LogsOnAgainRightAfterLoggingOff()
        {
            var first = await StartAsync("erik");
            // The session is stopped and the connection closed before the same user logs on again.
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
                // Item1 is the result of the query and Item2 the channels found for the address.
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

            // "berg" matches two users, while "nobody" matches none and makes the search report
            // failure.
            var found = await context.Core.SearchAsync(new SearchArgs { Text = "berg" });
            var none = await context.Core.SearchAsync(new SearchArgs { Text = "nobody" });
            // A tel: address resolves to the data object of its owner.
            var maria = await context.Core.QueryDataObjectAsync(new Uri("tel:+4611203"));
            var anna = (await context.Core.QueryDataObjectAsync(new Uri("user:u1"))).Value.AsUser();

            Assert.Equal(new[] { "Anna Berg", "Erik Berg" }, found.Value.Select(e => e.CommonName));
            Assert.False(none.Result);
            Assert.Equal("Maria Holm", maria.Value.CommonName);
            // The picture is read through the platform's web reader, which uses the platform's
            // credentials.
            using (var picture = await ProgramPlatform.Start().CreateWebReader().ReadAsync(anna.ProfilePictureUri))
                Assert.Equal("image/png", picture.ContentType);
        }

        [Fact]
        public async Task MonitorSeesTheOwnerOfAButtonChangePresenceAndClearIt()
        {
            var context = await StartAsync("erik");
            // Erik monitors Anna's number and his own. Both presence monitors must reach Online
            // before the button is used.
            await context.Session.Current.Monitoring.StartMonitorAsync(new[] { new MonitorTarget(new Uri("tel:+4611201")), new MonitorTarget(new Uri("tel:+4611202")) });
            WaitFor(() => context.Objects.GetAll<MPresenceMonitor>(p => p.Status == PresenceStatus.Online).Count == 2);
            var erik = context.Objects.GetAll<MPresenceMonitor>().Single(p => p.Master.Extension == "+4611202");
            var anna = context.Objects.GetAll<MPresenceMonitor>().Single(p => p.Master.Extension == "+4611201");

            // The one activity button takes its status title, "Meeting", from its template.
            var button = (await context.Core.QueryDataObjectsAsync<ActivityButtonDataObject>()).Value.Single();
            Assert.Equal("Meeting", (await context.Core.QueryDataObjectAsync(button.ActivityTemplate)).Value.AsActivityTemplate().CommonName);
            button.Subject = "Gym";
            button.AddMinutes = 45;
            Assert.True(await button.UpdateAsync());
            Assert.True(await button.ActivateAsync());
            // Activation makes Erik Busy, with the button's subject as title and the template's
            // name as status title. The end time lies at least 44 of the 45 added minutes ahead,
            // which leaves a minute for the time the check takes.
            WaitFor(() => erik.Status == PresenceStatus.Busy && erik.Title == "Gym" && erik.StatusTitle == "Meeting" && erik.UserTitle == "Gym" && erik.ToTime > DateTime.Now.AddMinutes(44));
            Assert.True((await context.Core.QueryDataObjectsAsync<ActivityButtonDataObject>()).Value.Single().CanActivate);
            // Anna's presence must stay Online, because only the button owner's presence changes.
            Assert.Equal(PresenceStatus.Online, anna.Status);

            Assert.True(await erik.ClearPresenceAsync());
            WaitFor(() => erik.Status == PresenceStatus.Online && erik.StatusTitle == null && erik.UserTitle == null && !erik.HaveTime);
            // Monitoring an unknown number fails.
            Assert.False(await MonitorAsync(context, "tel:+4699999"));
        }

        [Fact]
        public async Task CreatesUpdatesAndDeletesADataObjectSeenByItsMonitor()
        {
            var context = await StartAsync();
            // The monitor on Anna watches data objects of type "contact".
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
            // The stored contact is found by name, because its ObjectId is given by the server.
            var stored = (await context.Core.QueryDataObjectsAsync("contact")).Value.Single(c => c.CommonName == "Nils Ek");
            stored.SetString("cn", "Nils Eklund");
            Assert.True(await stored.UpdateAsync());
            WaitFor(() => events.Contains("updated Nils Eklund"));
            Assert.True(await stored.DeleteAsync());
            WaitFor(() => events.Contains("deleted " + stored.ObjectId));

            // After the delete, the contact's ObjectId is gone from the query.
            Assert.DoesNotContain((await context.Core.QueryDataObjectsAsync("contact")).Value, c => c.ObjectId == stored.ObjectId);
        }

        [Fact]
        public async Task LogsOnAndOffGroupsAndReadsTheGroupsVoicemailAndHistory()
        {
            var context = await StartAsync();
            await MonitorAsync(context, "user:u1");
            // The wait holds until the one membership has both a status and a member count of 3.
            WaitFor(() => context.Objects.GetAll<TGroupMembership>(m => m.Status != null && m.MemberCount == 3).Count == 1);
            var groups = context.Objects.GetAll<MTGroupMonitor>().Single();
            var master = context.Objects.GetAll<MMasterMonitor>().Single();
            var membership = groups.GetAllGroupMemberships().Single();
            Assert.Equal("gm1", membership.Status.ModeId);
            Assert.False(membership.LoggedOn);

            // Logging on all groups sets both the master and the membership logged on. Logging off
            // the membership clears both.
            Assert.True(await groups.LogonAllGroups());
            WaitFor(() => master.LoggedOn && membership.LoggedOn);
            Assert.True(await membership.LogoffAsync());
            WaitFor(() => !master.LoggedOn && !membership.LoggedOn);

            // Queried from the group's point of view, messages give vm3 and the call history gives
            // h1.
            var group = DataObjectContext.WithPointOfView(context.Core.CreateDataObjectReference("telephony-group", membership.GroupId));
            Assert.Equal(new[] { "vm3" }, (await context.Core.QueryDataObjectsAsync("message", group)).Value.Select(m => m.ObjectId));
            Assert.Equal(new[] { "h1" }, (await context.Core.QueryDataObjectsAsync("call-history", group)).Value.Select(m => m.ObjectId));
        }

        [Fact]
        public async Task ListsArchivesForwardsAndDownloadsVoicemail()
        {
            var context = await StartAsync();
            var messages = (await context.Core.QueryDataObjectsAsync<MessageDataObject>()).Value;
            // Anna's own messages are vm1 and vm2, in that order.
            Assert.Equal(new[] { "vm1", "vm2" }, messages.Select(m => m.ObjectId));
            var message = messages[0];

            // The first message is archived and forwarded to u2. The next query must show it as
            // Archived.
            Assert.True(await message.ArchiveAsync());
            Assert.True(await message.ForwardAsync(context.Core.CreateDataObjectReference("user", "u2")));

            Assert.Equal(MessageStatus.Archived, (await context.Core.QueryDataObjectsAsync<MessageDataObject>()).Value[0].Status);
            // (Over a web socket: the client's HTTP connections to a server are two, each held by a poll.)
            var erik = await StartAsync("erik", webSocket: true);
            // Erik's single message has the From address +4611202.
            Assert.Equal("+4611202", (await erik.Core.QueryDataObjectsAsync<MessageDataObject>()).Value.Single().From);
            // The voicemail audio is read from its LocationUri with a WAV content type and file
            // name.
            using (var audio = await ProgramPlatform.Start().CreateWebReader().ReadAsync(message.LocationUri))
                Assert.Equal(new[] { "audio/wav", "message.wav" }, new[] { audio.ContentType, audio.FileName });
        }

        [Fact]
        public async Task KeepsTheScheduleAndActivatesARoute()
        {
            var context = await StartAsync();
            var schedule = await context.Core.GetWorkScheduleAsync();
            Assert.Equal("Office hours", schedule.Value.Schemas.Single().Name);

            // The single schema is renamed and posted back. The one inactive route is then
            // activated.
            schedule.Value.Schemas.Single().Name = "Late shift";
            Assert.True(await context.Core.PostWorkScheduleAsync(schedule.Value));
            var routes = (await context.Core.QueryDataObjectsAsync<TelephonyRouteDataObject>()).Value;
            Assert.True(await routes.Single(r => !r.Active).ActivateAsync());

            Assert.Equal("Late shift", (await context.Core.GetWorkScheduleAsync()).Value.Schemas.Single().Name);
            // Afterwards the routes read inactive, then active, in query order.
            Assert.Equal(new[] { false, true }, (await context.Core.QueryDataObjectsAsync<TelephonyRouteDataObject>()).Value.Select(r => r.Active));
        }

        [Fact]
        public async Task LoadsSavesAndDeletesPlannedCallConfig()
        {
            var context = await StartAsync();
            // The planned-call index config lists chunk 0.
            var index = await context.Core.QueryDataObjectAsync(context.Core.CreateDataObjectReference("config", "wp_planned_calls_chunks_config"));
            Assert.Contains("wp_planned_calls_chunk_0", index.Value.AsConfig().Value);

            // A new chunk is saved under key chunk_1 and found again by key to be deleted. The
            // config count must then be back to 2.
            var chunk = context.Core.CreateDataObjectInstance("config").AsConfig();
            chunk.Key = "wp_planned_calls_chunk_1";
            chunk.Value = "{}";
            Assert.True(await chunk.UpdateAsync());
            var saved = (await context.Core.QueryDataObjectsAsync<ConfigDataObject>()).Value.Single(c => c.Key == chunk.Key);
            Assert.True(await saved.DeleteAsync());

            Assert.Equal(2, (await context.Core.QueryDataObjectsAsync<ConfigDataObject>()).Value.Count);
        }

        [Fact]
        public async Task QueriesTwoConfigsWhoseKeysHaveOneHashCode()
        {
            var context = await StartAsync();
            // Under Mono both keys have the hash code -1527272609.
            var keys = new[] { "wp_planned_calls_chunk_72828", "wp_planned_calls_chunk_128494" };
            foreach (var key in keys)
            {
                var chunk = context.Core.CreateDataObjectInstance("config").AsConfig();
                chunk.Key = key;
                chunk.Value = key;
                Assert.True(await chunk.UpdateAsync());
            }

            // The first two configs are the ones the server starts with. The two new ones follow
            // in creation order.
            var configs = (await context.Core.QueryDataObjectsAsync<ConfigDataObject>()).Value.Skip(2);

            // The keys, then the values, must come back in order. Each value was set to its key,
            // so a mix-up between the two entries shows.
            Assert.Equal(keys.Concat(keys), configs.Select(c => c.Key).Concat(configs.Select(c => c.Value)));
        }

        [Fact]
        public async Task ResetsAForgottenPassword()
        {
            var log = ProgramPlatform.Start().GetLogWriter("Tests")["Sdk"];
            // The reset is asked for on a context that was never logged on.
            using (var context = WPPlatform.CreateContext(log, new WPPlatformSettings { RemoteUri = m_Server.HttpUri }))
            {
                var reset = await context.Security.ResetAsync(SecurityIntent.UserPassword, "erik");
                Assert.True(reset, reset.Code + " " + reset.DetailedText);
            }

            // After the reset, Erik's old password must be refused as Unauthorized.
            using (var context = WPPlatform.CreateContext(log, new WPPlatformSettings { RemoteUri = m_Server.HttpUri }))
                Assert.Equal(ErrorCode.Unauthorized, (await context.Connection.OpenAsync(new NetworkCredential("erik", "secret"))).Code);
        }

        [Fact]
        public async Task LeavesNoAddressOfTheServerWithTheOldPasswordOnceItIsChanged()
        {
            var context = await OpenAsync(webSocket: true);
            Assert.True(await context.Security.ChangeUserPasswordAsync("secret", "secret2"));

            // Closing the web socket drops the credentials under its /api address.
            await context.Connection.CloseAsync();

            // The web reader reads pictures and voicemail with the platform's credentials.
            var picture = new Uri("http://127.0.0.1:" + m_Server.Port + "/files/anna.png");
            // A missing credential, null, also passes. Only the old password may not be kept for
            // the server's address.
            Assert.NotEqual("secret", ProgramPlatform.Start().Security.GetCredential(picture, "Digest")?.Password);
        }
    
        [Fact]
        public async Task CallsAUserWhoAnswersHoldsAndRetrievesUntilTheCallerHangsUp()
        {
            // Erik's remote party is the callee side of the call as Erik sees it. Maria sees Erik
            // by number and name, and both sides ring.
            var (erik, maria, ringing) = await CallMariaAsync();
            var callee = Party(erik, SPCallOrigin.Remote);
            Assert.Equal(new[] { "+4611202", "Erik Berg" }, new[] { Party(maria, SPCallOrigin.Remote).Address, Party(maria, SPCallOrigin.Remote).DisplayName });
            Assert.Equal(new[] { SPCallState.Ringing, SPCallState.Ringing }, new[] { callee.State, Party(maria, SPCallOrigin.Remote).State });

            // The callee's call window answers on the caller's party.
            Assert.True(await Party(maria, SPCallOrigin.Remote).AnswerAsync());
            // Answering connects Maria's local party and both of Erik's parties.
            WaitFor(() => ringing.State == SPCallState.Connected && callee.State == SPCallState.Connected && Party(erik, SPCallOrigin.Local).State == SPCallState.Connected);
            // Maria holds and then unholds, and Erik's view of her follows. Erik hangs up, and
            // Maria's last call object must go.
            Assert.True(await ringing.HoldAsync());
            WaitFor(() => callee.State == SPCallState.Held);
            Assert.True(await ringing.HoldAsync(new HoldOptions { Intent = HoldIntent.UnHold }));
            WaitFor(() => callee.State == SPCallState.Connected);
            Assert.True(await callee.Call.DisconnectAsync());

            WaitFor(() => ringing.State == SPCallState.Disconnected && maria.Objects.GetAll<SPCall>().Count == 0);
        }

        [Fact]
        public async Task BlindTransfersTheCallerToAnotherNumber()
        {
            var (erik, maria, ringing) = await CallMariaAsync();
            Assert.True(await ringing.AnswerAsync());
            WaitFor(() => Party(erik, SPCallOrigin.Remote).State == SPCallState.Connected);

            // Maria blind-transfers Erik to +4611900. She keeps no call, and Erik's remote party
            // becomes that number, connected, with the name "Support".
            Assert.True(await Party(maria, SPCallOrigin.Remote).MakeCallAsync(new Uri("tel:+4611900"), new MakeCallOptions { Intent = MakeCallIntent.BlindTransfer }));

            WaitFor(() => maria.Objects.GetAll<SPCall>().Count == 0 && Party(erik, SPCallOrigin.Remote)?.Address == "+4611900");
            Assert.Equal("Support", Party(erik, SPCallOrigin.Remote).DisplayName);
            Assert.Equal(SPCallState.Connected, Party(erik, SPCallOrigin.Remote).State);
            // Erik has one call only, so the transfer gave him no second call object.
            Assert.Single(erik.Objects.GetAll<SPCall>());
        }

        [Fact]
        public async Task SendsDigitsRecordsAndVerifiesTheOtherParty()
        {
            var (erik, maria, ringing) = await CallMariaAsync();
            Assert.True(await ringing.AnswerAsync());
            WaitFor(() => Party(erik, SPCallOrigin.Remote).State == SPCallState.Connected);
            var digits = new List<char>();
            Party(maria, SPCallOrigin.Remote).DtmfDigitReceived += (s, e) => digits.Add(e.DigitChar);
            var callee = Party(erik, SPCallOrigin.Remote);

            // Erik sends "12", which Maria's view of him must receive digit by digit.
            Assert.True(await Party(erik, SPCallOrigin.Local).SendDtmfAsync("12"));
            Assert.True(await callee.StartRecordingAsync());
            // Erik verifies Maria's identity: the first number is refused, and the second is
            // accepted with her name.
            Assert.False(await callee.VerifyEIDAsync(EIDProvider.BankID, "197501011234"));
            Assert.True(await callee.VerifyEIDAsync(EIDProvider.BankID, "198503033456"));

            WaitFor(() => digits.Count == 2 && callee.RecordingState == SPCallRecordingState.Active && callee.EIDIdentity.IsValid);
            Assert.Equal("12", new string(digits.ToArray()));
            Assert.Equal("Maria Holm", callee.EIDIdentity.Name);
        }

        [Fact]
        public async Task PicksACallFromTheGroupsQueueAndSetsTheGroupsMode()
        {
            var erik = await StartAsync("erik", webSocket: true);
            var maria = await StartAsync("maria", webSocket: true);
            await MonitorAsync(maria, "user:u3", new TGroupMonitorFilter());
            WaitFor(() => erik.Session.Softphone.Lines.Count == 1 && maria.Session.Softphone.Lines.Count == 1 && maria.Objects.GetAll<TGroupStatus>().Count == 1);
            // Erik calls the group number. Maria, who monitors the group, sees a group call with
            // one party.
            Assert.True(await erik.Session.Softphone.Lines[0].MakeCallAsync(new Uri("tel:+4611300")));
            WaitFor(() => maria.Objects.GetAll<SPCall>(c => c.Type == SPCallType.Group && c.Parties.Count == 1).Count == 1);

            // Maria picks the queued call and sets the group's mode to gm2, whose title is
            // "Closed".
            Assert.True(await maria.Objects.GetAll<SPCall>().Single().Parties.Single().PickCallAsync());
            Assert.True(await maria.Objects.GetAll<TGroupStatus>().Single().SetMode("gm2"));

            // After the pick, Erik's remote party becomes Maria's number.
            WaitFor(() => Party(maria, SPCallOrigin.Local)?.State == SPCallState.Connected && Party(erik, SPCallOrigin.Remote)?.Address == "+4611203");
            WaitFor(() => maria.Objects.GetAll<TGroupStatus>().Single().ModeId == "gm2");
            Assert.Equal("Closed", maria.Objects.GetAll<TGroupStatus>().Single().Title);
        }

        [Fact]
        public async Task SelectsTheCallProfileOfTheLine()
        {
            var erik = await StartAsync("erik", webSocket: true);
            WaitFor(() => erik.Session.Softphone.Lines.Count == 1);
            // The call profiles are queried from Erik's own point of view.
            var profiles = await erik.Core.QueryDataObjectsAsync("call-profile", DataObjectContext.WithPointOfView(erik.Session.Current.IdentityDataObject));
            var line = erik.Session.Softphone.Lines[0];

            Assert.True(await line.SetActiveCallProfileIdAsync(profiles.Value.Single(p => p.CommonName == "Support queue").ObjectId));

            // Selecting "Support queue" makes cp4 the line's active profile.
            WaitFor(() => line.ActiveCallProfileId == "cp4");
        }
    }
}
