/*
 * Status codes for operations: Success is 0 and failure codes start at 1000 and count up in
 * declaration order, so inserting or reordering a member changes the value of every member after
 * it.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public enum StatusCode
    {
        Success,                    // 0000         (below 1000 mimics wonderhpone.dtd)
        CannotCreateContext = 1000, // 1000
        /// <summary>
        /// CannotGoOnline is 1001, and each following member adds one.
        /// </summary>
        CannotGoOnline,
        CannotStartSoftPhone,
        NotAllowedToUseSoftPhone,
        UnableToStartSession,
        InvalidCredentials,
        UnknownServerAddress,
        ConnectionRefusedOnPort,
        ConnectionResetByServer,
        TimeoutConnecting,
        CriticalUpgradeAvailable,
        MustChangePassword,
        MustChangePIN,
        CouldNotChangePIN,
        CouldNotChangePassword,
        ManuallyAborted,
        RetryLater,
        RemoteInternalError,        // 1017
        UnknownError,               // 1018 (but intended to remain the last StatusCode...),

        /// <summary>
        /// Implicit numbering continues past UnknownError, so BadVersionFormat is 1019 and
        /// UnsupportedLanbeNoServerVersion is 1029.
        /// </summary>
        BadVersionFormat,

        ClientUpgradeAdvised,

        InvalidActivityButtonInformation,

        LoginDisallowed,

        NotInitialized,

        ServerUnreachable,

        UnableToConnect,

        UnableToParseResponse,

        UnableToPostForm,

        UnsupportedClientVersion,

        UnsupportedLanbeNoServerVersion
    }
}
