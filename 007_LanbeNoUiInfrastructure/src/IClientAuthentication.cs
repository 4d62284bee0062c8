using System;
using System.Threading.Tasks;
using Welnolin.LanbeNo.Security;
using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// The login sequence, tracking its state and what started the current attempt.
    /// </summary>
    public interface IClientAuthentication
    {
        event EventHandler<LogonStateEventArgs> LogonStateChanged;

        /// <summary>
        /// Raised when the first server is found; GetFirstDiscoveredServer returns the same address
        /// afterwards.
        /// </summary>
        event EventHandler<ServerEventArgs> FirstServerDiscovered;

        /// <summary>
        /// LastLoginInitiator and LogonInitiatorSource use separate types, so keep the two apart.
        /// </summary>
        LoginInitiator LastLoginInitiator { get; }

        /// <summary>
        ///     Current state of login sequence
        /// </summary>
        LogonState LogonState { get; }

        /// <summary>
        ///     When a login is attempted this property keeps track of what initiated the login
        /// </summary>
        LoginInitiatorSource LogonInitiatorSource { get; }

        /// <summary>
        /// Logs on from a stored credential set, while the overload below logs on from values
        /// passed in directly.
        /// </summary>
        Task<ILoginResult> LogonAsync(ICredentialStore credentials, LoginInitiatorSource logonInitiatorSource);

        /// <summary>
        /// The server address parameter name is plural, so the text may carry more than one server.
        /// </summary>
        Task<ILoginResult> LogonAsync(string serverAddresses, string userName, string password, bool useWindowsCredentials,
            LoginInitiatorSource logonInitiatorSource);

        Task<ILoginResult> LogOffAsync();

        /// <summary>
        /// Needs a server address, because password reset happens without a logged-in session.
        /// </summary>
        Task<ILanbeNoResult> ResetPasswordAsync(string serverAddress, string username);

        /// <summary>
        /// Changing the PIN or password also needs a SecurityKey besides the old and new values.
        /// </summary>
        Task<ILanbeNoResult> ChangePinAsync(string oldPin, string newPin, SecurityKey key);

        /// <summary>
        ///     This is called or changes the login password for the current user
        /// </summary>
        Task<ILanbeNoResult> ChangePasswordAsync(string oldPassword, string newPassword, SecurityKey key);

        /// <summary>
        ///     Cancel the login sequence with this service
        /// </summary>
        bool CancelLogin();

        /// <summary>
        /// Returns the server recorded when FirstServerDiscovered was raised.
        /// </summary>
        Uri GetFirstDiscoveredServer();
    }
}
