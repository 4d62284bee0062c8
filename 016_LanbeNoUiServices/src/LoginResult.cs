/*
 * Turns a login status code into a set of failure flags for the UI to act on. The status-code
 * constructor also keeps the code as a LanbeNoResult. Only the optional-Uri constructor yields
 * Success.
 */
using System;

using LanbeNo.Ui.Infrastructure;

namespace LanbeNo.Ui.Services
{
    public class LoginResult : ILoginResult, ILanbeNoAsyncResult
    {
        internal LoginResult(Uri serverUri = null)
        {
            LoggedOnServer = serverUri;
        }

        internal LoginResult(StatusCode statusCode, string description, Uri serverUri = null)
        {
            LoggedOnServer = serverUri;
            Result = new LanbeNoResult(statusCode, description);
            // Status codes not listed here set no flags, so LoginAllowed stays true for them.
            switch (statusCode)
            {
                case StatusCode.UnableToConnect:
                case StatusCode.UnableToParseResponse:
                case StatusCode.UnknownServerAddress:
                case StatusCode.TimeoutConnecting:
                case StatusCode.UnableToPostForm:
                case StatusCode.ServerUnreachable:
                    UnableToConnect = true;
                    break;
                // A refused login marks the credentials invalid and the session unstarted, so
                // LoginDisallowed becomes true.
                case StatusCode.LoginDisallowed:
                    CredentialsInvalid = true;
                    UnableToStartSession = true;
                    break;
                case StatusCode.UnableToStartSession:
                case StatusCode.CannotCreateContext:
                    UnableToStartSession = true;
                    break;
                case StatusCode.BadVersionFormat:
                    UnableToStartSession = true;
                    NeedsUpgrade = true;
                    break;
                // These upgrade and version codes set no flag: Success is false because Result
                // exists, yet LoginAllowed stays true.
                case StatusCode.UnsupportedLanbeNoServerVersion:
                case StatusCode.UnsupportedClientVersion:
                case StatusCode.CriticalUpgradeAvailable:
                case StatusCode.ClientUpgradeAdvised:
                    break;
            }
        }

        public ILanbeNoResult Result { get; }
        /// <summary>
        /// Success is true only when no Result was stored. The status-code constructor always
        /// stores one, even for a code of 0, so it never reports Success.
        /// </summary>
        public bool Success => Result == null;
        public bool UnableToConnect { get; }
        public Uri LoggedOnServer { get; }
        public bool CredentialsInvalid { get; }
        public bool UnableToStartSession { get; }
        public bool NeedsUpgrade { get; }
        /// <summary>
        /// UnableToConnect is not part of this check, so a connection failure alone still leaves
        /// LoginAllowed true.
        /// </summary>
        public bool LoginDisallowed => CredentialsInvalid || UnableToStartSession || NeedsUpgrade;
        public bool LoginAllowed => !LoginDisallowed;
    }

}
