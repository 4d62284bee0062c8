/*
 * Carries request/response traffic over a WebSocket client. OpenAsync discards any earlier client
 * and calls ConnectAsync, which builds a ws or wss URI from the context settings, opens a client
 * under a connect timeout, then stores it in m_Client and sets the state to Open. SendAsync
 * registers a wait object with the RequestHandler, formats the request with that object's Id,
 * sends the text and awaits the wait object. Incoming frames reach MessageReceived and go to the
 * formatter, which is built with the same RequestHandler. CloseAsync wakes all pending requests
 * with an error before closing the client, and the ConnectionClosed callback disposes the client
 * and sets Closed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Text;
using System.Threading;

using Welnolin.Net;
using Welnolin.Web.Http;
using Welnolin.Web.Sockets;
using Welnolin.LanbeNo.Schema;
using Welnolin.LanbeNo.Connections.Formatters;

namespace Welnolin.LanbeNo.Connections {
    sealed class WebSocketConnection : HttpConnection, WebSocketMessageHandler {

        [SuppressMessage("Reliability", "CA2008:Do not create tasks without passing a TaskScheduler", Justification = "Needed for correct synchronization context.")]
        static class TaskFactoryEx {
            /// <summary>
            /// Tasks from this factory use LongRunning options, so the no-op task started by Yield
            /// is not run inline on the calling thread.
            /// </summary>
            public static System.Threading.Tasks.TaskFactory    Instance = new System.Threading.Tasks.TaskFactory(
                System.Threading.Tasks.TaskCreationOptions.LongRunning,
                System.Threading.Tasks.TaskContinuationOptions.LongRunning);

            private static readonly Action  ms_Action = new Action(Action);

            private static void     Action() {
                //  We don't need to do anything, just yield control
            }

            /// <summary>
            /// SendAsync awaits this only when AsyncSend is set and the caller is on the UI thread,
            /// giving up that thread before sending and waiting for a reply.
            /// </summary>
            public static System.Threading.Tasks.Task   Yield() {
                return Instance.StartNew(ms_Action);
            }
        }

        /// <summary>
        /// 600000 ms is ten minutes: the longest a single SendAsync waits for its reply before the
        /// wait object reports Timeout.
        /// </summary>
        private const   int RequestTimeoutMilliseconds = 600000;
        /// <summary>
        /// Set only after a successful open in ConnectAsync, and cleared by OpenAsync and
        /// ConnectionClosed. Null means there is no socket, which CloseAsync, CreateClient and
        /// SendAsync each check first; Credentials is then null too.
        /// </summary>
        private WebSocketClient  m_Client;
        private readonly Formatter  m_Formatter;
        private readonly RequestHandler  m_RequestHandler;

        override internal ICredentials Credentials =>
            this.m_Client?.Credentials;

        internal WebSocketConnection(LogWriter log, WPContext cx) :
            base(log, cx) {

            m_RequestHandler = new RequestHandler();
            // The formatter gets this connection and the same RequestHandler that SendAsync
            // registers its wait objects with.
            m_Formatter = new JsonRpcFormatter(log["JsonRpcFormatter"], this,
                m_RequestHandler);

        }

        /// <summary>
        /// Closing runs in a fixed order: stored credentials are dropped, the state is checked, the
        /// state moves to Closing, pending requests are woken, and only then is the client closed.
        /// </summary>
        public override async System.Threading.Tasks.Task<WPResult>   CloseAsync() {
            p_Log.Verbose("CloseAsync()");

            var client = m_Client;
            if (client == null)
                return WPResult.FromCode(ErrorCode.ConnectionAlreadyClosed);

            // Credentials for the client's URI are removed even when the state check below then
            // returns ConnectionNotOpen.
            Platform.Current.Security.RemoveCredentials(client.Uri);

            var state = this.State;
            if (state == ConnectionState.Closed || state == ConnectionState.Closing)
                return WPResult.FromCode(ErrorCode.ConnectionNotOpen);

            SetState(ConnectionState.Closing);

            // Waking the waiters before the await means SendAsync callers get the close error at
            // once instead of waiting through the close handshake or the ten-minute timeout.
            ClearPendingRequests();

            try {
                // A failure while closing is only logged and the call still returns Success.
                // m_Client is not cleared here; that happens in ConnectionClosed.
                await client.CloseAsync().SuppressContextFlow();
            } catch (Exception x) {
                p_Log.Error("unhandled exception when closing WebSocket connection", x);
            }

            return WPResult.Success;
        }

        /// <summary>
        /// Builds a new, unopened client for another handler that copies the current client's
        /// credential mode, and returns the current URI through uri. With no current client, both
        /// the result and uri are null.
        /// </summary>
        public WebSocketClient   CreateClient(WebSocketMessageHandler handler,
            out Uri uri) {

            var currentClient = this.m_Client;
            if (currentClient == null) {
                uri = null;
                return null;
            }

            // When the current client uses default credentials, the new one is created with
            // Windows authentication enabled; otherwise it gets the default options and the same
            // explicit credentials.
            WebSocketClientOptions  opts = currentClient.UseDefaultCredentials ?
                new WebSocketClientOptions(useDeflateNoContextTakeover: false, windowsAuthentication: true) :
                WebSocketClientOptions.Default;

            var client = Platform.Current.Networking.CreateWebSocketClient(handler, opts);

            if (currentClient.UseDefaultCredentials) {
                client.UseDefaultCredentials = true;
            } else {
                client.Credentials = currentClient.Credentials;
            }

            uri = currentClient.Uri;

            return client;
        }

        public override async System.Threading.Tasks.Task<WPResult>  OpenAsync(
            ICredentials credentials, CancellationToken cancellationToken) {

            // The type name of the credentials is logged, not the credentials themselves.
            if (p_Log.IsVerboseEnabled)
                p_Log.Verbose("OpenAsync(" + (credentials?.GetType()?.Name ?? "null") + ")");

            var state = this.State;
            // Only Open short-circuits. Connecting, Closing or Closed all proceed to a fresh
            // connect.
            if (state == ConnectionState.Open) {
                p_Log.Verbose("connection already open");
                return WPResult.Success;
            }

            try {
                if (this.m_Client != null) {
                    // An earlier client is disposed before connecting, so at most one client is
                    // kept.
                    this.m_Client.Dispose();
                    this.m_Client = null;
                }

                return await ConnectAsync(credentials, cancellationToken).SuppressContextFlow();
            } catch (Exception x) {
                // Any exception from the connect, including the one rethrown by the inner
                // ConnectAsync, becomes ConnectionFailed with the exception's message.
                p_Log.Warn("OpenAsync failed", x);
                return new WPResult(ErrorCode.ConnectionFailed, x.Message);
            }
        }

        /// <summary>
        /// Every outcome, including failures before sending, ends in one SendResult that is passed
        /// to AuditRequest before returning. The client and state are read once up front, so a
        /// close that happens later is seen as a failed send or wait, not here.
        /// </summary>
        internal override async System.Threading.Tasks.Task<SendResult<T>>    SendAsync<T>(object caller,
            WPRequest<T> request, CancellationToken cancellationToken, string callerName) {
            Constraints.NotNull(request, "request");

            WPResult    result;
            T   response = default(T);
            var state = this.State;
            var client = m_Client;

            if (client == null) {
                p_Log.Info("attempt to send request '" + request.AtomName +
                    "' when no client present");
                result = WPResult.FromCode(ErrorCode.ConnectionAlreadyClosed);
            } else if (state != ConnectionState.Open) {
                //  Due to asynchrony in the web handling layer, we may get our
                //  connection closed when the user intends to go on and send
                //  a request.  Ignore those requests.
                p_Log.Info(string.Format(
                    "attempt to send request '{0}' when in state {1}",
                        request.AtomName, state));
                result = WPResult.FromCode(ErrorCode.ConnectionAlreadyClosed);
            } else {
                // This is the only awaited step before the wait object is registered.
                if (this.AsyncSend && Platform.Current.IsUIThread)
                    await TaskFactoryEx.Yield().SuppressContextFlow();

                //  Note that SendAsync would always yield control because
                //  write would always queue, we never enter this method on
                //  multiple threads because synchronous network write would
                //  deadlock when we block the UI thread waiting for a response
                //  that we can't write until the UI thread unblocks...

                using (RequestHandler.WaitObject<T> waitObj =
                    m_RequestHandler.RegisterWaitObject(request)) {

                    // The wait object is registered before the text is sent, so a reply that
                    // arrives immediately can already be matched by its id. Leaving the using
                    // block disposes the wait object, which unregisters it whatever the outcome.
                    var requestText = m_Formatter.FormatText(request, waitObj.Id, Encoding.UTF8);
                    if (p_Log.IsVerboseEnabled)
                        p_Log.Verbose("Send: " + requestText);

                    // A send that reports zero or fewer bytes is treated as a network error, and
                    // the reply is not waited for.
                    int tx = await client.SendAsync(requestText).SuppressContextFlow();
                    if (tx <= 0) {
                        p_Log.Warn("failed to send data (tx <= 0): " + requestText);
                        result = WPResult.FromCode(ErrorCode.NetworkError);
                    } else {
                        // Per the wait object's code, the result is Cancelled if the token fires,
                        // Aborted if the object was already disposed, Timeout after the ten
                        // minutes, and Success once a response was set.
                        ErrorCode   rc = await waitObj.Wait(RequestTimeoutMilliseconds, cancellationToken).SuppressContextFlow();
                        if (rc == ErrorCode.Success) {
                            var reply = waitObj.Response;
                            // A reply set by ClearPendingRequests arrives here as a T carrying
                            // only the close error, so it takes the error branch, not the success
                            // branch.
                            if (!reply.HaveError) {
                                result = WPResult.Success;
                                response = reply;
                            } else {
                                var err = reply.Error;
                                // A server error becomes the result, while response stays
                                // default(T).
                                result = err.AsResult();
                            }
                        } else {
                            result = WPResult.FromCode(rc);
                        }

                        // rc is still Success when the reply itself carried an error, so the log
                        // shows both the wait outcome and the final result.
                        if (!result) {
                            p_Log.Info(string.Format(
                                    "failed when waiting for response for '{0}' ({1}): {2}",
                                        request.AtomName, rc, result));
                        }
                    }
                }
            }

            var sendResult = new SendResult<T>(result, response);
            // The same SendResult is audited and returned.
            p_Context.AuditRequest(request, sendResult, caller, callerName);
            return sendResult;
        }

        [SuppressMessage("Usage", "CC0022:Should dispose object", Justification = "<Pending>")]
        protected override void  Dispose(bool disposing) {
            // An open client is closed synchronously through AsyncHelper.RunSync and disposed by
            // the using block. A client that is no longer open is only disposed.
            base.Dispose(disposing);

            if (disposing) {
                var client = this.m_Client;
                if (client != null) {
                    if (client.IsOpen) {
                        AsyncHelper.RunSync(async () => {
                            using (client)
                                await client.CloseAsync();
                        });
                    } else {
                        client.Dispose();
                    }
                }
            }
        }

        private void    ClearPendingRequests() {

            // Every registered wait object is woken with this single error response. Typed waiters
            // receive a new T that holds this error, and the entries stay registered until each
            // SendAsync disposes its wait object.
            m_RequestHandler.SetWaitObjects(new ErrorResponse() {
                Error = new ErrorInfo() {
                    Code = 480,
                    Message = "Local connection closed",
                },
            });
        }

        /// <summary>
        /// Tries each candidate address in turn, and the first successful open wins. If all fail,
        /// the state goes to Closed with the code of the last failure, or with Cancelled as soon as
        /// the caller's token fires.
        /// </summary>
        private async System.Threading.Tasks.Task<WPResult>   ConnectAsync(ICredentials credentials,
            CancellationToken cancellationToken) {

            IReadOnlyList<string>   addresses = null;
            LogWriter   log = this.p_Log;
            var settings = this.p_Context.Settings;

            //  We have to specify a host name and optional port, everything
            //  else is taken care of (and we can't get responses without it!)
            string  host = settings.RemoteHost;
            if (string.IsNullOrEmpty(host))
                return new WPResult(ErrorCode.InvalidRemoteHost, "host is null or empty");

            int port = settings.RemotePort;
            string path = settings.RemotePath;
            var platform = Platform.Current;

            // A RemoteHost with a path after its first slash is split: "server/api" gives host
            // "server" and path "api", which overrides RemotePath. A slash at index 0 is not
            // split.
            int slashIndex = host.IndexOf('/');
            if (slashIndex > 0) {
                path = host.Substring(slashIndex + 1);
                host = host.Substring(0, slashIndex);
            }

            // The 16-second connect budget is shared: with one address each attempt gets 16000 ms,
            // with four addresses 4000 ms each.
            int connectTimeoutMilliseconds = 16 * 1000;

            SetState(ConnectionState.Connecting);

            var hostKind = platform.Networking.GetAddressKind(settings.RemoteHost);

            // The address list falls back to the host alone, so here it holds exactly one entry.
            if (addresses == null)
                addresses = new string[] { host };

            if (cancellationToken.IsCancellationRequested)
                return WPResult.FromCode(ErrorCode.Cancelled);

            if (addresses.Count == 0) {
                log.Info("unknown host '" + host + "', unable to locate any addresses");
                SetState(ConnectionState.Closed, ErrorCode.UnableToConnect);
                return WPResult.FromCode(ErrorCode.UnableToConnect);
            }

            connectTimeoutMilliseconds /= addresses.Count;
            WPResult    result = WPResult.FromCode(ErrorCode.UnableToConnect);
            for (int i = 0, ni = addresses.Count; i < ni; ++i) {
                string  address = addresses[i];

                string hostHeader = host;
                // For a non-DNS host, the header is the address plus the port when it is not the
                // scheme's default. With address a and port 8443 on a secure profile it becomes
                // "a:8443"; with 443, or port 0, it stays "a".
                if (hostKind != AddressKind.DnsName) {
                    hostHeader = address;
                    if (port != 0) {
                        if (settings.Profile.IsSecure()) {
                            if (port != 443)
                                hostHeader += ":" + port;
                        } else {
                            if (port != 80)
                                hostHeader += ":" + port;
                        }
                    }
                } else {
                    hostHeader = host;
                }

                var connected = await ConnectAsync(address, port, credentials, hostHeader,
                    connectTimeoutMilliseconds, path, cancellationToken).SuppressContextFlow();
                // On success the open client becomes m_Client and the state becomes Open.
                if (connected.Key) {
                    this.m_Client = connected.Value;
                    SetState(ConnectionState.Open);
                    return WPResult.Success;
                }

                if (p_Log.IsVerboseEnabled)
                    p_Log.Verbose(string.Format(
                        "Connect: address={0} port={1} code={2}",
                            address, port, connected.Key));

                // Cancellation stops trying any further addresses.
                if (connected.Key.Code == ErrorCode.Cancelled) {
                    result = WPResult.FromCode(ErrorCode.Cancelled);
                    break;
                }

                // A failure with no HTTP response keeps its own code and message. Otherwise the
                // result is taken from the server's HTTP response.
                var response = connected.Key.Value;
                if (response == null) {
                    result = new WPResult(connected.Key.Code, connected.Key.Message);
                } else {
                    result = await response.GetResult(p_Log).SuppressContextFlow();
                }
            }

            SetState(ConnectionState.Closed, result.Code);

            return result;
        }

        /// <summary>
        /// Opens one client against one address. On success it returns the opened client with the
        /// result. On failure it returns a null client, with a connect timeout reported as Timeout
        /// rather than Cancelled. Exceptions are logged and rethrown.
        /// </summary>
        private async System.Threading.Tasks.Task<KeyValuePair<Result<HttpResponse>, WebSocketClient>>
            ConnectAsync(string remoteHost, int remotePort, ICredentials credentials,
            string host, int connectTimeoutMilliseconds, string path,
            CancellationToken cancellationToken) {

            var log = this.p_Log;
            var settings = this.p_Context.Settings;
            Uri uri = null;
            bool    success = false;
            // Any credentials that are not a NetworkCredential, null included, select
            // default-credential options for the client.
            var useDefaultCredentials = !(credentials is NetworkCredential);
            var opts = new WebSocketClientOptions(false, useDefaultCredentials);
            var client = Platform.Current.Networking.CreateWebSocketClient(this, opts);

            try {
                client.SubProtocol = m_Formatter.WebSocketSubProtocol;

                if (credentials == null) {
                    client.UseDefaultCredentials = true;
                } else {
                    client.Credentials = credentials;
                }

                client.AddHeader("Accept-Language", Platform.Current.Culture.Name);
                client.AddHeader("User-Agent", Platform.Current.UserAgent);

                var builder = new UriBuilder();
                // The scheme follows the profile's security setting, and the port is set only when
                // it is positive, so zero leaves the scheme's default port.
                builder.Scheme = settings.Profile.IsSecure() ? "wss" : "ws";
                builder.Host = remoteHost;
                if (remotePort > 0)
                    builder.Port = remotePort;

                if (!string.IsNullOrEmpty(path))
                    builder.Path = path;

                uri = builder.Uri;

                if (log.IsVerboseEnabled) {
                    log.Verbose(string.Format(
                        "ConnectAsync: remoteHost={0} remotePort={1} host={2} path={3} connectTimeoutMilliseconds={4}",
                        remoteHost, remotePort, host, path, connectTimeoutMilliseconds));
                }

                Result<HttpResponse>   result;
                using (var cts = new CancellationTokenSource(connectTimeoutMilliseconds)) {
                    // The linked token fires on either the caller's cancellation or the
                    // per-address connect timeout.
                    using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, cts.Token)) {
                        result = await client.OpenAsync(uri, linked.Token).SuppressContextFlow();
                        if (result) {
                            log.Info(string.Format("successfully connected to: {0}", uri));
                            // The base class is told about the connection before the client is
                            // returned. Setting success afterwards keeps the finally block from
                            // disposing the client.
                            await Connected(uri, credentials, cancellationToken).SuppressContextFlow();
                            success = true;
                            return new KeyValuePair<Result<HttpResponse>, WebSocketClient>(result, client);
                        }

                        // A cancel caused only by the timeout source, with the caller's token
                        // untouched, is reported as Timeout. This lets the outer loop tell
                        // timeouts apart from user cancellation.
                        if (result.Code == ErrorCode.Cancelled && !cancellationToken.IsCancellationRequested && cts.IsCancellationRequested) {
                            result = new Result<HttpResponse>(new Result(ErrorCode.Timeout, null), null);
                        }
                    }
                }

                return new KeyValuePair<Result<HttpResponse>, WebSocketClient>(result, null);
            } catch (Exception x) {
                p_Log.Info("exception when connecting to " + remoteHost + ": " + x.Message);
                throw;
            } finally {
                // On every failed or thrown path, credentials stored for the URI are removed and
                // the client is disposed.
                if (!success) {
                    if (uri != null)
                        Platform.Current.Security.RemoveCredentials(uri);

                    client?.Dispose();
                }
            }
        }



        /// <summary>
        /// Runs when the socket reports it has closed. It disposes whatever m_Client currently
        /// holds, not the socket argument, clears it, and sets Closed with the reported code.
        /// </summary>
        void    WebSocketMessageHandler.ConnectionClosed(WebSocketClient socket, ErrorCode code) {
            if (p_Log.IsVerboseEnabled)
                p_Log.Verbose($"ConnectionClosed({code})");

            var client = this.m_Client;
            if (client != null) {
                p_Log.Verbose("attempting to dispose client instance");
                Platform.Current.Security.RemoveCredentials(client.Uri);
                client.Dispose();
                this.m_Client = null;
            }

            SetState(ConnectionState.Closed, code);
        }

        void    WebSocketMessageHandler.MessageReceived(WebSocketClient client,
            WebSocketMessageKind kind, ArraySegment<byte> data) {

            try {
                WPResult    result;
                // Each frame is parsed as UTF-8 whatever its kind. Parse failures and exceptions
                // are only logged, so an error in one message does not escape this callback.
                result = m_Formatter.Parse(data, Text.EncodingUtility.UTF8);
                if (!result)
                    p_Log.Warn("failed to parse data: " + result);
            } catch (Exception x) {
                p_Log.Error("error when parsing data", x);
            }
        }
    }
}
