using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LanbeNo.Tests.Platform;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Services;
using ModuleMainWindow;
using Prism.Events;
using Unity;
using Xunit;

namespace LanbeNo.Tests.Module
{
    /// <summary>
    /// Log in through the login form's view model, on the client as ServicesModule builds
    /// it, against the server stand-in on 127.0.0.1.
    /// </summary>
    public class LoginViewModelTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets a fresh server and client.
        /// </summary>
        private readonly WPServer.WPServer m_Server = new WPServer.WPServer();
        private readonly IClientService m_Client;
        private readonly List<LogonState> m_States = new List<LogonState>();
        private readonly LoginViewModel m_Login;

        public LoginViewModelTests()
        {
            ProgramPlatform.Start();
            var container = new UnityContainer();
            // The client is built by ServicesModule, so the login runs through the program's own
            // wiring.
            new ServicesModule(container, new EventAggregator()).Initialize();
            m_Client = container.Resolve<IClientService>();
            // Every logon state is recorded, so the empty-name test can show that no logon began.
            m_Client.LogonStateChanged += (s, e) => m_States.Add(e.NewState);
            m_Login = new LoginViewModel(m_Client) { ServerAddress = m_Server.HttpUri.ToString(), UserId = "anna" };
        }

        public void Dispose()
        {
            // Log off before the server goes away. The wait is bounded at 5 s so a stuck logoff
            // cannot hang the run.
            m_Client.LogOffAsync().Wait(5000);
            m_Client.Dispose();
            m_Server.Dispose();
        }

        [Fact]
        public async Task ShowsTheRefusalOfAWrongPasswordAndLogsOnWithTheRightOne()
        {
            // The main window's regions follow the logon through this event.
            var shown = new List<LogonState>();
            m_Client.EventAggregator.GetEvent<LoggedOnEvent>().Subscribe(e => shown.Add(e.NewState));
            m_Login.Password = "guess";
            await m_Login.LoginCommand.Execute();

            // A wrong password leaves InvalidCredentials and an error message, and logging on ends
            // so the form can try again.
            Assert.Equal(LogonState.InvalidCredentials, m_Client.LogonState);
            Assert.True(m_Login.HasErrorMessage);
            Assert.False(m_Login.IsLoggingOn);

            m_Login.Password = "secret";
            await m_Login.LoginCommand.Execute();

            Assert.True(m_Client.IsLoggedIn);
            Assert.False(m_Login.HasErrorMessage);
            Assert.Contains(LogonState.LoggedOn, shown);
        }

        [Fact]
        public async Task RefusesAnEmptyUserNameBeforeAnyRequest()
        {
            // A blank name counts as empty.
            m_Login.UserId = " ";

            Assert.False(m_Login.LoginCommand.CanExecute());
            // Called directly, past the disabled command, it still only sets the error and starts
            // no logon.
            await m_Login.LogonAsync(LoginInitiatorSource.User);

            Assert.Equal(LanbeNo.Ui.Infrastructure.Properties.Resources.UserIdCannotBeEmpty, m_Login.ErrorMessage);
            Assert.Empty(m_States);
        }
    }
}
