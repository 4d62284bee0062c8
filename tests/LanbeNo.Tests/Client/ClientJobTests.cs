using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LanbeNo.Tests.Platform;
using LanbeNo.Ui;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Services;
using Prism.Events;
using Unity;
using Welnolin.LanbeNo.Softphone;
using Xunit;

namespace LanbeNo.Tests.Client
{
    /// <summary>
    /// Log on, log off and passwords, the softphone line and a call handed over while logged
    /// off, through the client facade as the program builds it: ServicesModule.Initialize on a
    /// Unity container, against the server stand-in on 127.0.0.1.
    /// </summary>
    public class ClientJobTests : IDisposable
    {
        private readonly WPServer.WPServer m_Server = new WPServer.WPServer();
        private readonly IClientService m_Client;
        private readonly List<LogonState> m_States = new List<LogonState>();

        public ClientJobTests()
        {
            ProgramPlatform.Start();
            var container = new UnityContainer();
            new ServicesModule(container, new EventAggregator()).Initialize();
            m_Client = container.Resolve<IClientService>();
            // Every transition is kept in order, so a test can compare the whole sequence and not
            // just the final state.
            m_Client.LogonStateChanged += (s, e) => m_States.Add(e.NewState);
        }

        public void Dispose()
        {
            // Log off first, with a 5 second bound, while the server still runs. The client goes
            // before the server. The Wait result is ignored, so teardown goes on even if log-off
            // hangs.
            m_Client.LogOffAsync().Wait(5000);
            m_Client.Dispose();
            m_Server.Dispose();
        }

        private Task<ILoginResult> LogonAsync(string password = "secret", string user = "anna")
        {
            return m_Client.LogonAsync(m_Server.HttpUri.ToString(), user, password, false, LoginInitiatorSource.User);
        }

        [Fact]
        public async Task LogsOnAndOff()
        {
            var result = await LogonAsync();

            // On failure the message shows the LoginResult's own Result value.
            Assert.True(result.Success, ((LoginResult)result).Result?.ToString());
            Assert.True(m_Client.IsLoggedIn);
            Assert.Equal(OnlineState.Online, m_Client.OnlineState);
            Assert.Equal("s1", ClientService.ClientContext.Context.Session.Current.ObjectId);

            await m_Client.LogOffAsync();

            Assert.Equal(new[] { LogonState.LoggingOn, LogonState.LogOnCompletedLoadingData, LogonState.LoggedOn, LogonState.LoggingOff, LogonState.LoggedOff }, m_States.ToArray());
            Assert.Null(ClientService.ClientContext.Context);
            Assert.Equal(OnlineState.Offline, m_Client.OnlineState);
        }

        [Fact]
        public async Task OpensTheMandatoryPasswordChangeAndLogsOnWithTheNewOne()
        {
            ChangePasswordEventArgs change = null;
            // Subscribing on the publisher thread means change is set before LogonAsync returns.
            // Passing true keeps a strong reference, because Prism otherwise holds the lambda
            // weakly and it could be collected.
            m_Client.EventAggregator.GetEvent<ChangePasswordEvent>().Subscribe(e => change = e, ThreadOption.PublisherThread, true);

            var refused = await LogonAsync(user: "lena");

            Assert.False(refused.Success);
            Assert.Equal(LogonState.InvalidCredentials, m_Client.LogonState);
            // The refused logon must still publish the change request, marked mandatory.
            Assert.True(change.ChangeIsMandatory);
            Assert.True((await change.ChangePasswordPinObject.ChangePassword("secret", "new1")).Success);
            Assert.True((await LogonAsync("new1", "lena")).Success);
        }

        [Fact]
        public async Task FollowsTheSoftphoneLine()
        {
            var states = new List<SPLineState>();
            m_Client.LineStateChanged += (s, e) => states.Add(e.LineState);

            await LogonAsync(user: "erik");
            // The line comes up after logon completes, so poll for up to 100 × 50 ms = 5 s.
            for (int i = 0; i < 100 && !states.Contains(SPLineState.Online); i++)
                await Task.Delay(50);

            Assert.Contains(SPLineState.Online, states);
            Assert.Equal(SPLineState.Online, m_Client.LineState);
        }

        [Fact]
        public async Task RefusesAWrongPassword()
        {
            var result = await LogonAsync("guess");

            Assert.True(result.CredentialsInvalid, ((LoginResult)result).Result?.ToString());
            Assert.Equal(LogonState.InvalidCredentials, m_Client.LogonState);
            Assert.Null(ClientService.ClientContext.Context);
        }

        [Fact]
        public async Task ReportsAServerItCannotReach()
        {
            // Nothing listens on port 1 of the loopback address, so the connection is refused.
            // This must count as unreachable, not as bad credentials, and must leave the state
            // NotLoggedOn.
            var result = await m_Client.LogonAsync("http://127.0.0.1:1/api", "anna", "secret", false, LoginInitiatorSource.User);

            Assert.True(result.UnableToConnect);
            Assert.Equal(LogonState.NotLoggedOn, m_Client.LogonState);
            Assert.Null(ClientService.ClientContext.Context);
        }

        [Fact]
        public async Task ChangesThePasswordOnlyWithTheOldOneThenThePin()
        {
            await LogonAsync();

            // The old password is checked. The wrong one must fail with CouldNotChangePassword
            // before the right one succeeds.
            var wrong = await m_Client.ChangePasswordAsync("guess", "new1", null);
            var right = await m_Client.ChangePasswordAsync("secret", "new1", null);
            var pin = await m_Client.ChangePinAsync("1234", "5678", null);
            // The PIN is not the connection's secret: the session goes on after it changes.
            var next = await m_Client.ChangePinAsync("5678", "1234", null);

            Assert.Equal(StatusCode.CouldNotChangePassword, wrong.StatusCode);
            Assert.True(right.Success, right.StatusDescription);
            Assert.True(pin.Success, pin.StatusDescription);
            Assert.True(next.Success, next.StatusDescription);
            // A fresh logon with the new password proves the change stuck.
            Assert.True((await LogonAsync("new1")).Success);
        }

        [Fact]
        public async Task ACallHandedOverWhileLoggedOffIsAskedForAtLogOn()
        {
            var calls = new List<string>();
            m_Client.EventAggregator.GetEvent<MakeCallEvent>().Subscribe(e => calls.Add(e.Destination), ThreadOption.PublisherThread, true);
            var application = new SingleInstanceApplication { EventAggregator = m_Client.EventAggregator };

            // The first argument is the program path. The tel: destination arrives while logged
            // off, so no MakeCallEvent may be published until logon.
            application.ArgumentsReceived(new[] { "LanbeNo.Ui.exe", "tel:555" });
            Assert.Empty(calls);
            await LogonAsync();

            Assert.Equal(new[] { "555" }, calls);
        }
    }
}
