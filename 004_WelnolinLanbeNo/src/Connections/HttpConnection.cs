/*
 * Registers credentials for an HTTP-style connection with the platform security context and lets a
 * later call swap in a new secret. Connected maps ws/wss addresses to http/https, drops the path,
 * registers the credentials under that root address, and remembers both. It then sends one
 * uncached GET to the /api address, logging only its status. UpdateCredentialsSecret depends on
 * Connected having run first with non-null credentials; until then it only logs a warning.
 */
#region Using Directives
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Welnolin;
using Welnolin.Security;
using Welnolin.Web.Http;
#endregion

namespace Welnolin.LanbeNo.Connections
{
    internal abstract class HttpConnection : Connection
    {
        #region Construction

        internal HttpConnection(LogWriter log, WPContext cx)
            : base(log, cx)
        {
        }

        #endregion

        #region Private/protected members

        /// <summary>
        /// Only NetworkCredential is rebuilt, keeping the user name and domain. Other credential
        /// types are logged and left registered unchanged.
        /// </summary>
        internal override void UpdateCredentialsSecret(String secret)
        {
            if (m_CurrentCredentials == null)
            {
                p_Log.Warn("UpdateCredentialsSecret: no current credentials present");
                return;
            }
            if (m_CurrentUri == null)
            {
                p_Log.Warn("UpdateCredentialsSecret: no current URI present");
                return;
            }

            if (!(m_CurrentCredentials is NetworkCredential))
            {
                p_Log.Info("UpdateCredentialsSecret: credentials not supported for update: " + m_CurrentCredentials.GetType().FullName);
                return;
            }
            NetworkCredential UserNC = (NetworkCredential)m_CurrentCredentials;

            // Create credentials (if we have a domain, retain that value)
            var NC = String.IsNullOrEmpty(UserNC.Domain) ?
                new NetworkCredential(UserNC.UserName, secret) :
                new NetworkCredential(UserNC.UserName, secret, UserNC.Domain);

            // Replace the security credentials (need to remove first)
            var SecContext = Platform.Current.Security;
            SecContext.RemoveCredentials(m_CurrentUri);
            SecContext.AddCredentials(m_CurrentUri, NC);

            // Keep this as our current credentials for any future recovery attempts
            m_CurrentCredentials = NC;

            p_Log.Info("current secret updated");
        }

        /// <summary>
        /// Set by Connected and replaced by UpdateCredentialsSecret, so repeated secret updates
        /// build on the latest credential.
        /// </summary>
        private ICredentials m_CurrentCredentials;

        /// <summary>
        /// Root address (path "/") under which credentials are registered, shared by both methods.
        /// </summary>
        private Uri m_CurrentUri;

        protected async Task Connected(
            Uri uri,
            ICredentials credentials,
            CancellationToken cancellationToken)
        {
            // Returns before sending any request or recording anything, so values from an earlier
            // successful call stay in place.
            if (credentials == null)
            {
                p_Log.Verbose("HttpConnection.Connected: credentials == null");
                return;
            }

            // Setup Security Credentials for retries/recovery
            if (uri.Scheme.Equals("ws", StringComparison.OrdinalIgnoreCase))
            {
                var UB = new UriBuilder(uri);
                UB.Scheme = "http";
                uri = UB.Uri;
            }
            else if (uri.Scheme.Equals("wss", StringComparison.OrdinalIgnoreCase))
            {
                var UB = new UriBuilder(uri);
                UB.Scheme = "https";
                uri = UB.Uri;
            }

            var UB1 = new UriBuilder(uri);
            UB1.Path = null;
            uri = UB1.Uri;

            var Platform = Welnolin.Platform.Current;
            var SecContext = Platform.Security;
            SecContext.AddCredentials(uri, credentials);

            // UpdateCredentialsSecret later removes and re-adds credentials under the root address
            // registered above; the check below goes to the /api address.
            m_CurrentUri = uri;
            UB1.Path = "/api";
            uri = UB1.Uri;
            m_CurrentCredentials = credentials;

            using(var Client = Platform.Networking.CreateHttpClient())
            {
                Client.CacheEnabled = false;
                // The security context itself is the credential source, so the request picks up
                // the credentials just registered for the root address.
                Client.Credentials = SecContext;
                using(var Request = Client.CreateRequest("GET", uri.ToString()))
                {
                    var HttpResult = await Request.SendAsync(cancellationToken).SuppressContextFlow();
                    // The response is read only when the result converts to true; otherwise no
                    // status is logged.
                    if (HttpResult)
                    {
                        using(var Response = HttpResult.Value)
                        {
                            if (p_Log.IsDebugEnabled)
                            {
                                p_Log.Debug(String.Format("{0}: HTTP {1} {2}", uri, Response.StatusCode, Response.StatusText));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only forwards to the base class, since this class holds no disposable state of its own.
        /// </summary>
        protected override void Dispose(Boolean disposing)
        {
            base.Dispose(disposing);
        }

        #endregion
    }
}
