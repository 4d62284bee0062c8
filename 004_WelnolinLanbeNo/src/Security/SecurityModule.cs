/*
 * Client-side security module that changes a user's password or PIN and resets security details.
 * Changing a credential takes two round trips. RequestSecurityKeyAsync asks the server for a key,
 * offering the raw crypto algorithms supported locally, and wraps the returned provider in a
 * SecurityKey. ApplySecretAsync then encrypts the new secret with that key, plus the old
 * credential as a token when the key requires one, and sends it. ChangeUserPasswordAsync and
 * ChangeUserPINAsync chain these two calls through ChangeCredentials. ResetAsync uses the open
 * connection when there is one and otherwise falls back to an HTTP POST built from the context
 * settings.
 */
namespace Welnolin.LanbeNo.Security
{
    // imports
    #region Namespace Imports

    using Welnolin.Security.Cryptography;

    using Welnolin.LanbeNo.Connections;
    using Welnolin.LanbeNo.Schema.Security;

    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    #endregion

    /// <summary>
    /// Implements the LanbeNo Security module
    /// </summary>
    public sealed class SecurityModule : WPModule
    {
        // props:
        #region Module Overrides

        /// <inheritdoc />
        public override string ModuleName
        {
            // Fixed name for this module; it depends on no instance state.
            get { return "security"; } // NOI18N
        }

        #endregion

        // ctor:
        internal SecurityModule(LogWriter log, WPContext cx) : base(log, cx)
        {
        }

        // public:
        /// <summary>
        /// Applies the specified secret using the given key
        /// </summary>
        /// <param name="key">Security Key</param>
        /// <param name="secret">Secret</param>
        /// <param name="token">Token</param>
        /// <returns>Returns WPResult</returns>
        public async Task<WPResult> ApplySecretAsync(SecurityKey key, string secret, string token)
        {
            Constraints.NotNull(key, "key");
            // Only key and secret are checked here; token may be null and is validated against the
            // key below.
            Constraints.NotNullOrEmpty(secret, "secret");

            if (p_Log.IsVerboseEnabled)
            {
                p_Log.Verbose(String.Format("ApplySecretAsync({0})", key.KeyId)); // NOI18N
            }

            // This check runs before any encryption or network work, so a missing token fails with
            // an exception rather than a WPResult.
            if (key.RequiresToken && String.IsNullOrEmpty(token))
            {
                throw new InvalidOperationException("key requires a token yet none was provided"); // NOI18N
            }

            String content;
            String encToken = null;
            // A single encrypt transform serves both values, and it is disposed before the request
            // is built.
            using (var xform = key.Provider.CreateTransform(CryptoTransformKind.Encrypt))
            {
                // The key's Opaque value is appended to the plaintext before encryption, and the
                // output is hex text. For example, secret "abc" with Opaque "X" encrypts "abcX".
                content = xform.TransformHexString(secret + key.Opaque, (Encoding)null);
                if (key.RequiresToken)
                {
                    encToken = xform.TransformHexString(token + key.Opaque, (Encoding)null);
                }
            }

            // Opaque is sent in clear next to the encrypted content; Token stays null when the key
            // needs none.
            var request = new SecSecretApplyRequest()
            {
                KeyId = key.KeyId,
                Content = content,
                Opaque = key.Opaque,
                Token = encToken
            };

            SendResult<SecSecretApplyResponse> result = await Context.Connection.SendAsync<SecSecretApplyResponse>(
                this,
                request,
                CancellationToken.None,
                "ApplySecretAsync").SuppressContextFlow();

            // On success the key is disposed, so a key serves only one successful apply; on
            // failure it is not disposed and stays with the caller.
            if (result.Result == true)
            {
                p_Log.Info(String.Format("secret applied successfully using key: {0}", key.KeyId)); // NOI18N
                key.Dispose();
                if (key.Intent != null)
                {
                    if (key.Intent.Value == SecurityIntent.UserPassword)
                    {
                        p_Log.Verbose("updating security information for current connection"); // NOI18N
                        // Only the password is the live connection's secret: a new one updates its
                        // stored credentials. Other intents (the PIN among them) leave them unchanged.
                        Context.Connection.UpdateCredentialsSecret(secret);
                    }
                }
            }
            else
            {
                p_Log.Warn(String.Format("failed to apply secret: {0}", result.Result)); // NOI18N
            }

            // Both paths return the server's result; failures are logged, not thrown.
            return result.Result;
        }

        /// <summary>
        /// Changes the user password using the given information
        /// </summary>
        /// <param name="oldPassword">Old password</param>
        /// <param name="newPassword">New password</param>
        /// <returns>Returns WPResult</returns>
        public async Task<WPResult> ChangeUserPasswordAsync(String oldPassword, String newPassword)
        {
            Constraints.NotNullOrEmpty(newPassword, "newPassword");

            p_Log.Verbose("ChangeUserPasswordAsync"); // NOI18N

            // oldPassword is not checked here; whether it is needed depends on the key the server
            // returns, as handled in ChangeCredentials.
            return await this.ChangeCredentials(SecurityIntent.UserPassword, oldPassword, newPassword).SuppressContextFlow();
        }

        /// <summary>
        /// Changes the user PIN using the given information
        /// </summary>
        /// <param name="oldPIN">Old PIN</param>
        /// <param name="newPIN">New PIN</param>
        /// <returns>Returns WPResult</returns>
        public async Task<WPResult> ChangeUserPINAsync(String oldPIN, String newPIN)
        {
            Constraints.NotNullOrEmpty(newPIN, "newPIN");

            p_Log.Verbose("ChangeUserPINAsync"); // NOI18N

            return await this.ChangeCredentials(SecurityIntent.UserPIN, oldPIN, newPIN).SuppressContextFlow();
        }

        /// <summary>
        /// Requests a <see cref="SecurityKey"/> for use with this instance
        /// </summary>
        /// <param name="intent">Key Intent</param>
        /// <returns>Returns WPOutput(Of SecurityKey)</returns>
        public async Task<WPOutput<SecurityKey>> RequestSecurityKeyAsync(SecurityIntent intent)
        {
            if (p_Log.IsVerboseEnabled)
            {
                p_Log.Verbose(String.Format("RequestSecurityKeyAsync({0})", intent)); // NOI18N
            }

            // Only providers of the raw kind are offered, and their names form the algorithm list
            // the server chooses from.
            var e = Platform.Current.Security.GetSupportedCryptoProviders(CryptoProviderKind.Raw);
            // The cast maps SecurityIntent to the wire enum SecIntent by underlying value, so the
            // two enums must keep matching values.
            var request = new SecKeyRequest()
            {
                Algorithms = WPUtility.GetNames(e),
                Intent = (SecIntent)intent
            };

            var result = await Context.Connection.SendAsync<SecKeyResponse>(this, request, CancellationToken.None, "RequestSecurityKeyAsync").SuppressContextFlow();

            if (result.Result == true)
            {
                var response = result.Response;
                try
                {
                    // The provider is built from the server's chosen algorithm name, with its
                    // CspBlob passed under the option name "key".
                    var options = new Dictionary<String, String>();
                    options.Add("key", response.CspBlob); // NOI18N
                    var provider = Platform.Current.Security.GetCryptoProvider(response.Algorithm, options);
                    // A null provider means the chosen algorithm cannot be built locally; this is
                    // reported as InternalFailure rather than thrown.
                    if (provider == null)
                    {
                        p_Log.Warn(String.Format("unable to get crypto provider for algorithm '{0}' (KeyId: {1})", response.Algorithm, response.KeyId)); // NOI18N
                        return new WPOutput<SecurityKey>(new WPResult(ErrorCode.InternalFailure, "unsupported algorithm: " + response.Algorithm)); // NOI18N
                    }
                    var key = new SecurityKey(response.KeyId, provider, response.ExpiresUtc, response.Opaque, response.RequireToken, intent);
                    p_Log.Info(String.Format("security key constructed as id {0} with algorithm {1}; expires: {2}", response.KeyId, response.Algorithm, response.ExpiresUtc)); // NOI18N

                    return new WPOutput<SecurityKey>(key);
                }
                catch(Exception ex)
                {
                    // Any exception from provider lookup or SecurityKey construction becomes an
                    // InternalFailure result carrying the exception message.
                    p_Log.Error(String.Format("unable to construct a security key (KeyId: {0}; Algorithm: {1})", response.KeyId, response.Algorithm), ex); // NOI18N
                    return new WPOutput<SecurityKey>(new WPResult(ErrorCode.InternalFailure, ex.Message));
                }
            }

            p_Log.Warn(String.Format("failed to aquire a security key: {0}", result.Result)); // NOI18N
            // A server-side failure is passed through unchanged as the output's result.
            return new WPOutput<SecurityKey>(result.Result);
        }

        /// <summary>
        /// Performs a destructive reset of the logged in users security details
        /// </summary>
        /// <param name="intent">Intent of operation</param>
        /// <param name="tokens">Token(s)</param>
        /// <returns>Returns WPResult</returns>
        public async Task<WPResult> ResetAsync(SecurityIntent intent, params String[] tokens)
        {
            // At least one token is required on both paths; null or empty input throws before any
            // network access.
            Constraints.NotNull(tokens, "tokens");

            if (tokens.Length == 0)
            {
                throw new ArgumentException("missing token(s)", "tokens"); // NOI18N
            }

            // With an open connection, every token is sent in the request.
            if (Context.Connection.State == ConnectionState.Open)
            {
                var request = new SecResetRequest()
                {
                    Intent = (SecIntent)intent,
                    Tokens = tokens
                };

                var result = await Context.Connection.SendAsync<SecResetResponse>(this, request, CancellationToken.None, "ResetAsync").SuppressContextFlow();

                return result.Result;
            }

            // NOTE: this method can be invoked without an open connection i.e. when the user is logged out but they do
            //  know the reset token and wish to perform a reset

            // HTTP..
            var settings = Context.Settings;
            var host = settings.RemoteHost;
            var port = settings.RemotePort;
            var fqHost = (WPUtility.IsSecure(settings.Profile) ? "https" : "http") + "://" + host; // NOI18N
            if (port > 0)
            {
                fqHost += ":" + port.ToString();
            }
            var path = settings.RemotePath;
            if (!String.IsNullOrEmpty(path) && path != "/") // NOI18N
            {
                fqHost += "/" + path.Trim('/');
            }

            fqHost += "/api/sec/reset/" + tokens[0]; // NOI18N
            using(var http = Platform.Current.Networking.CreateHttpClient())
            {
                using var request = http.CreateRequest("POST", fqHost); // NOI18N
                var result = await request.SendAsync().SuppressContextFlow();
                // A failed send carries its own code and message, which are returned as they are.
                if (result == false) // i.e. failed to establish a connection to the target host...
                {
                    p_Log.Warn("ResetAsync: HTTP failed: " + result); // NOI18N
                    return new WPResult(result.Code, result.Message);
                }

                using var response = result.Value;
                // Only status 200 counts as success. Any other status, including other 2xx codes,
                // is converted to an error code with the status text as the message.
                if (response.StatusCode != 200)
                {
                    p_Log.Warn("ResetAsync: " + response); // NOI18N
                    return new WPResult(Utility2.ConvertHttpCode(response.StatusCode), response.StatusText);
                }

                return WPResult.Success;
            }
        }

        // private:
        private async Task<WPResult> ChangeCredentials(SecurityIntent intent, String oldCredentials, String newCredentials)
        {
            // The key request and the apply are separate round trips; a failed key request ends
            // the change here and returns its result.
            var result = await RequestSecurityKeyAsync(intent);
            if (result == false)
            {
                return result.Result;
            }

            var key = result.Value;

            if (p_Log.IsVerboseEnabled)
            {
                p_Log.Verbose(String.Format("ChangeCredentials: intent={0} key={1}", intent, key.KeyId)); // NOI18N
            }

            // The old credentials serve as the token. When the key needs no token they are
            // dropped, so they are never encrypted or sent. When the key needs one and they are
            // null or empty, ApplySecretAsync throws InvalidOperationException, which reaches the
            // public caller.
            if (key.RequiresToken == false)
            {
                oldCredentials = null;
            }

            return await ApplySecretAsync(key, newCredentials, oldCredentials);
        }
    }
}
