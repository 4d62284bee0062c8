using Welnolin.LanbeNo;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Result of a login attempt. The flags separate a connection failure, invalid credentials, a
    /// failed session start and a required upgrade, so the UI can react to each one.
    /// </summary>
    public interface ILoginResult : ILanbeNoAsyncResult
    {
        /// <summary>
        /// If all went ok the server we've logged on to.
        /// </summary>
        System.Uri LoggedOnServer { get; }

        /// <summary>
        /// Alerts us to being unable to make a connection.
        /// </summary>
        bool UnableToConnect { get; }

        /// <summary>
        /// Alerts us to the login information being invalid.
        /// </summary>
        bool CredentialsInvalid { get; }

        /// <summary>
        /// Alerts us to inability to start an authenticated session. Suggests failure to initialize authentication
        /// in the remote server.
        /// </summary>
        bool UnableToStartSession { get; }

        /// <summary>
        /// Gets a flag indicating whether logging on is allowed.
        /// </summary>
        bool LoginAllowed { get; }

        /// <summary>
        /// Gets a flag indicating whether logging on is NOT allowed.
        /// </summary>
        bool LoginDisallowed { get; }

        /// <summary>
        /// Gets a flag indicating if the client needs to be be upgraded to use the put logging on.
        /// </summary>
        bool NeedsUpgrade { get; }
    }
}
