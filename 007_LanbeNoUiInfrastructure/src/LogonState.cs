/*
 * Connection states take 0 to 3 and logon states start at 100, so implicit numbering makes
 * LoggedOn 102 and LogOnCompletedLoadingData 110.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public enum LogonState
    {
        Disconnected,
        Disconnecting,
        Connecting,
        Connected,

        LoggingOn = 100,
        LoggedOff,
        LoggedOn,
        Kicked,
        NeedsUpgrade,

        LoggingOff,

        NotLoggedOn,

        Unknown,

        InvalidCredentials,

        RetryingToLogon,

        LogOnCompletedLoadingData
    }
}
