using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Services;
using Welnolin.LanbeNo.Connections;
using Welnolin.LanbeNo.Sessions;
using Xunit;

namespace LanbeNo.Tests.Services
{
    public class LogonStateConverterTests
    {
        [Fact]
        public void RejectedCredentialsWinAndAnOpenConnectionLoadsDataUntilTheSessionIsActive()
        {
            // A rejected session wins even while the connection is open.
            Assert.Equal(LogonState.InvalidCredentials, LogonStateConverter.StateFromSessionState(ConnectionState.Open, WPSessionState.Invalid));
            // An open connection with a session still in Init means data is loading.
            Assert.Equal(LogonState.LogOnCompletedLoadingData, LogonStateConverter.StateFromSessionState(ConnectionState.Open, WPSessionState.Init));
            Assert.Equal(LogonState.LoggedOn, LogonStateConverter.StateFromSessionState(ConnectionState.Open, WPSessionState.Active));
            Assert.Equal(LogonState.NotLoggedOn, LogonStateConverter.StateFromConnectionState(ConnectionState.Closed));
            // Reconnecting is reported as Disconnected, not as NotLoggedOn.
            Assert.Equal(LogonState.Disconnected, LogonStateConverter.StateFromConnectionState(ConnectionState.Reconnecting));
        }
    }
}
