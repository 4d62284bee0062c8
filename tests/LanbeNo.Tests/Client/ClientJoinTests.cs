using System.Collections.Generic;
using System.Threading.Tasks;
using LanbeNo.Ui;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using Prism.Events;
using Xunit;

namespace LanbeNo.Tests.Client
{
    /// <summary>
    /// The client's joins (issue J1), on the fixture of the client's jobs: the client facade as
    /// the program builds it, against the server stand-in over HTTP long polling, the way the
    /// program connects.
    /// </summary>
    public partial class ClientJobTests
    {
        [Fact]
        public async Task ChangesThePasswordThenThePinAndLogsOff()
        {
            await LogonAsync();

            var password = await m_Client.ChangePasswordAsync("secret", "new1", null);
            var pin = await m_Client.ChangePinAsync("1234", "5678", null);
            await m_Client.LogOffAsync();

            Assert.True(password.Success, password.StatusDescription);
            Assert.True(pin.Success, pin.StatusDescription);
            Assert.Equal(new[] { LogonState.LoggingOn, LogonState.LogOnCompletedLoadingData, LogonState.LoggedOn, LogonState.LoggingOff, LogonState.LoggedOff }, m_States.ToArray());
        }

        [Fact]
        public async Task ACallHandedOverWhileLoggedOffIsAskedForAtLogOn()
        {
            var calls = new List<string>();
            m_Client.EventAggregator.GetEvent<MakeCallEvent>().Subscribe(e => calls.Add(e.Destination), ThreadOption.PublisherThread, true);
            var application = new SingleInstanceApplication { EventAggregator = m_Client.EventAggregator };

            application.ArgumentsReceived(new[] { "LanbeNo.Ui.exe", "tel:555" });
            Assert.Empty(calls);
            await LogonAsync();

            Assert.Equal(new[] { "555" }, calls);
        }
    }
}
