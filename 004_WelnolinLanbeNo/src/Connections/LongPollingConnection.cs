/*
 * Implements a client connection that carries JSON-RPC over HTTP POST requests and receives server
 * notifications by repeatedly sending long-poll requests. OpenAsync creates the HTTP client, sends
 * a ping and only then marks the connection Open. Every request goes through SendAsync, which
 * registers a wait object with the shared RequestHandler, formats the request under that object's
 * id, posts it and reads the reply back from the wait object. A successful session start triggers
 * one poll and then a background worker that keeps polling while the connection is Open. Closing
 * or disposing cancels the shared token source, and a failed poll ends the worker, which sets the
 * state to Closed.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Welnolin.LanbeNo.Connections.Formatters;
using Welnolin.LanbeNo.Schema;
using Welnolin.LanbeNo.Schema.Core;
using Welnolin.LanbeNo.Schema.Sessions;
using Welnolin.Web.Http;

namespace Welnolin.LanbeNo.Connections
{
    /// <summary>
    /// long-poll conenct based on HTTP
    /// </summary>
    internal sealed class LongPollingConnection : HttpConnection
    {
        /// <summary>
        /// A response with this status disposes the HTTP client and closes the connection with a
        /// HostAuthentication error, so later sends return NotConnected until OpenAsync creates a
        /// new client.
        /// </summary>
        private const int BAD_COOKIE_CODE = 421;
        /// <summary>
        /// Set as every POST's request timeout in milliseconds: 600000 ms is 10 minutes, well above
        /// the 25 second poll window.
        /// </summary>
        private const int RequestTimeout = 600000; // 10 min
        private HttpClient m_HttpClient;
        // cancel all worker threads on trasport close or context close
        private CancellationTokenSource
            m_CancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Built in the constructor with the same RequestHandler instance, so it can reach the wait
        /// objects that SendAsync registers.
        /// </summary>
        private readonly Formatter m_Formatter;
        private readonly RequestHandler m_RequestHandler;
        /// <summary>
        /// True while PollNotificationsWorker is looping. Dispose clears it to end the loop after
        /// the current poll, and SendAsync checks it so that a second session start launches no
        /// second worker.
        /// </summary>
        private bool m_workerRunning;

        public LongPollingConnection(LogWriter log, WPContext cx) : base(log, cx)
        {
            m_RequestHandler = new RequestHandler();
            m_Formatter = new JsonRpcFormatter(
                log["JsonRpcFormatter"],
                this,
                m_RequestHandler);
        }

        internal override ICredentials Credentials
        {
            get { return m_HttpClient.Credentials; }
        }

        internal override void UpdateCredentialsSecret(String secret)
        {
            base.UpdateCredentialsSecret(secret);
            // A NetworkCredential is rebuilt with the same user and domain and the new secret.
            // Other credential types and a missing client are left unchanged.
            if (m_HttpClient?.Credentials is NetworkCredential nc)
                m_HttpClient.Credentials = new NetworkCredential(nc.UserName, secret, nc.Domain);
        }

        public override Task<WPResult> CloseAsync()
        {
            // Closing an already closed connection succeeds without doing anything.
            if (State == ConnectionState.Closed)
                return Task.FromResult(WPResult.Success);

            SetState(ConnectionState.Closing,
                ErrorCode.None);
            // Cancelling the shared source aborts an in-flight poll, which sends under a token
            // linked to it.
            if (!m_CancellationTokenSource.IsCancellationRequested)
                m_CancellationTokenSource.Cancel();
            // The Closed state is reached here only when a client existed, and without one the
            // connection stays in Closing.
            if (m_HttpClient != null)
            {
                ((IDisposable) m_HttpClient).Dispose();
                m_HttpClient = null;
                SetState(ConnectionState.Closed,
                    ErrorCode.None);
            }
            return Task.FromResult(WPResult.Success);
        }

        public override async Task<WPResult> OpenAsync(ICredentials credentials, CancellationToken cancellationToken)
        {
            // Opening an open connection is reported as success with a message rather than
            // reconnecting.
            if (State == ConnectionState.Open)
                return new WPResult(ErrorCode.None, "Already connected");
            // A source cancelled by an earlier close would cancel every new poll at once, so it is
            // replaced before reconnecting.
            if (m_CancellationTokenSource.IsCancellationRequested)
                m_CancellationTokenSource = new CancellationTokenSource();
            if (m_HttpClient == null)
            {
                m_HttpClient = Platform.Current.Networking.CreateHttpClient();
                m_HttpClient.CacheEnabled = false;
            }
            // A null credential switches the client to the platform's default credentials.
            if (credentials == null) // windows authentication
                m_HttpClient.UseDefaultCredentials = true;
            else
                m_HttpClient.Credentials = credentials;

            SetState(ConnectionState.Connecting, ErrorCode.None);

            // start with a ping
            var pingTime = DateTime.UtcNow;
            // The ping goes through the normal SendAsync path, so it already exercises formatting,
            // the HTTP round trip and response parsing. On failure the state goes back to Closed
            // with the ping's error code.
            var pingResult = await SendAsync(this,
                    new PingRequest { Utc = pingTime },
                    cancellationToken,
                    "OpenAsync")
                    .SuppressContextFlow();
            if (!pingResult.Result)
            {
                // not responding
                SetState(ConnectionState.Closed, pingResult.Result.Code);
                return pingResult.Result;
            }
            // A cancellation during the ping returns Cancelled without reaching Open, and the
            // state stays Connecting.
            if (cancellationToken.IsCancellationRequested)
                return WPResult.FromCode(ErrorCode.Cancelled);

            var delta = DateTime.UtcNow.Subtract(pingTime);
            p_Log.Info("connected (using ping); ping time=" + delta);
            // Connected runs with the same URI that requests use, and before the state becomes
            // Open.
            await Connected(GetRequestUri(), credentials, cancellationToken)
                .SuppressContextFlow();
            SetState(ConnectionState.Open, ErrorCode.None);
            return WPResult.Success;
        }

        internal override async Task<SendResult<T>> SendAsync<T>(object caller,
            WPRequest<T> request,
            CancellationToken cancellationToken,
            [System.Runtime.CompilerServices.CallerMemberName] string callerName = null)
        {
            Constraints.NotNull(request, "request");

            if (cancellationToken.IsCancellationRequested)
                return new SendResult<T>(WPResult.FromCode(ErrorCode.Cancelled));

            var uri = GetRequestUri();
            // The client is copied to a local, so a concurrent close that nulls the field does not
            // swap the client in the middle of this request.
            var httpClient = m_HttpClient;
            if (httpClient == null)
            {
                if (p_Log.IsDebugEnabled)
                    p_Log.Debug("attempt to send request " + request.GetType().Name + " when not connected");
                return new SendResult<T>(WPResult.FromCode(ErrorCode.NotConnected));
            }

            ErrorCode code = ErrorCode.Failed;
            string description = null;
            string localized = null;
            try
            {
                // The wait object's Id is the message id written into the request text, which lets
                // the parsed reply be matched back to this call.
                using (var waitObj = m_RequestHandler.RegisterWaitObject(request))
                {
                    using (var httpRequest = httpClient.CreateRequest("POST", uri.ToString()))
                    {
                        // format request
                        var requestText = m_Formatter.FormatText(request,
                            waitObj.Id, Encoding.UTF8);
                        if (p_Log.IsVerboseEnabled)
                            p_Log.Verbose("text=" + requestText);

                        httpRequest.ContentType = m_Formatter.ContentType;
                        httpRequest.SetBody(requestText, Encoding.UTF8);
                        httpRequest.Headers.Add("Accept-Language", Platform.Current.Culture.Name);
                        httpRequest.RequestTimeout = RequestTimeout;

                        // send the http request
                        var httpResultEx = await httpRequest.SendAsync(cancellationToken)
                            .SuppressContextFlow();
                        // A transport failure with no HTTP response returns its code and message,
                        // and the message serves as both the description and the localized text.
                        if (!httpResultEx)
                        {
                            code = httpResultEx.Code;
                            localized = description = httpResultEx.Message;
                            p_Log.Info(string.Format("request failed: {0} - {1}",
                                code, description));
                            return new SendResult<T>(new WPResult(code, description, localized));
                        }

                        using (var httpResponse = httpResultEx.Value)
                        {
                            p_Log.Info(string.Format("HTTP response: {0} {1}", httpResponse.StatusCode, httpResponse.StatusText));
                            // Any 2xx status counts as success. Every other status, redirects
                            // included, goes to the failure branch below.
                            if (httpResponse.StatusCode >= 200 && httpResponse.StatusCode < 300)
                            {
                                // success
                                requestText = await httpResponse.GetBodyStringAsync();

                                // parse response
                                if (!string.IsNullOrEmpty(requestText))
                                {
                                    if (p_Log.IsVerboseEnabled)
                                        p_Log.Verbose("text: " + requestText);
                                    var parseResult = m_Formatter.Parse(requestText);
                                    if (!parseResult)
                                    {
                                        p_Log.Warn(string.Format("received HTTP {0} with result: {1}",
                                            httpResponse.StatusCode, parseResult));
                                        return new SendResult<T>(parseResult);
                                    }
                                }
                                // The reply is read from the wait object, which the formatter
                                // fills while parsing, and not from the parse result.
                                T response = waitObj.Response;
                                if (response == null)
                                {
                                    p_Log.Warn("received HTTP success but no response object or content");
                                    return new SendResult<T>(new WPResult(
                                        ErrorCode.Failed, "No data in resopnse"));
                                }
                                if (response.HaveError)
                                {
                                    return new SendResult<T>(
                                        response.Error.AsResult());
                                }

                                // Starting a session also starts notification polling. The first
                                // poll is awaited, so its failure closes the connection and fails
                                // this request, and only after it succeeds is the worker launched
                                // without awaiting it.
                                if (request is SessionStartRequest)
                                {
                                    if (!m_workerRunning)
                                    {
                                        // start worker if not already running
                                        var pollResult = await PollNotifications()
                                            .SuppressContextFlow();
                                        if (pollResult)
                                            PollNotificationsWorker()
                                                .SuppressContextFlow()
                                                .Forget();
                                        else
                                        {
                                            SetState(ConnectionState.Closed,
                                                pollResult.Code);
                                            return new SendResult<T>(pollResult);
                                        }
                                    }
                                }
                                return new SendResult<T>(WPResult.Success, response);
                            }
                            // failure
                            var result = await httpResponse.GetResult(p_Log);
                            p_Log.Info(string.Format("request failed: {0}", result));
                            if (httpResponse.StatusCode == BAD_COOKIE_CODE)
                            {
                                // reset connection
                                if (m_HttpClient != null)
                                    ((IDisposable) m_HttpClient).Dispose();
                                m_HttpClient = null;
                                SetState(ConnectionState.Closed,
                                    ErrorCode.HostAuthentication);
                            }
                            return new SendResult<T>(result);
                        }
                    }
                }
            }
            catch (OperationCanceledException ex)
            {
                // Cancellation, timeout and any other exception map to Cancelled, Timeout and
                // Sending. Each carries the exception message into the result built after the
                // catch blocks.
                code = ErrorCode.Cancelled;
                description = ex.Message;
                p_Log.Info("operating cancelled to: " + uri);
            }
            catch (TimeoutException ex)
            {
                code = ErrorCode.Timeout;
                description = ex.Message;
                p_Log.Info("operation timeout to: " + uri);
            }
            catch (Exception ex)
            {
                code = ErrorCode.Sending;
                description = ex.Message;
                p_Log.Error("failed to send request to: " + uri, ex);
            }
            var er = new WPResult(code, description, localized);
            return new SendResult<T>(er);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                // Cancelling stops any in-flight poll, and clearing the flag keeps the worker loop
                // from starting another.
                if (!m_CancellationTokenSource.IsCancellationRequested)
                    m_CancellationTokenSource.Cancel();
                m_workerRunning = false;
            }
        }

        private Uri GetRequestUri()
        {
            var args = p_Context.Settings;
            var builder = new UriBuilder();
            switch (args.Profile)
            {
                case CommunicationProfile.HttpsLongPolling_JsonRpc:
                    builder.Scheme = "https";
                    break;
                default:
                    builder.Scheme = "http";
                    break;
            }
            builder.Host = args.RemoteHost;
            if (args.RemotePort > 0)
                builder.Port = args.RemotePort;
            if (!string.IsNullOrEmpty(args.RemotePath))
                builder.Path = args.RemotePath;
            var uri = builder.Uri;
            return uri;
        }

        private async Task<WPResult> PollNotifications()
        {
            // send request for notifications...

            p_Log.Verbose("PollNotifications()");
            if (m_CancellationTokenSource.IsCancellationRequested)
                return WPResult.FromCode(ErrorCode.Cancelled);

            var request = new PollNotificationsRequest
            {
                FormatToString = true, // always format as string
                TimeoutSeconds = 20,
            };
            // The local timeout is the 20 second server poll window plus 5 seconds, 25000 ms.
            // Linking it with the shared source lets either a close or a stalled poll cancel the
            // request.
            using (var timeoutCancellationTokenSource = new CancellationTokenSource(request.TimeoutSeconds*1000 +
                                                                                    5000)) // long polling timeout + N seconds
            using (var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(
                m_CancellationTokenSource.Token,
                timeoutCancellationTokenSource.Token))
            {
                var result = await SendAsync(this,
                        request, cancellationTokenSource.Token, "PollNotifications")
                        .SuppressContextFlow();
                if (!result.Result)
                    return result.Result;

                // If the timeout fired just as the reply arrived, the poll is treated as
                // cancelled.
                if (timeoutCancellationTokenSource.IsCancellationRequested)
                    return WPResult.FromCode(ErrorCode.Cancelled);
                var notifyResponse = result.Response;
                if (notifyResponse.HaveError)
                    return notifyResponse.Error.AsResult();
                if (notifyResponse.Notifications != null)
                {
                    // Each entry needs at least a name and a data element, both non-empty, and
                    // malformed entries are skipped. A parse failure is only logged, so one bad
                    // notification does not stop the rest or fail the poll.
                    for (int i = 0, nu = notifyResponse.Notifications.Length; i < nu; i++)
                    {
                        string[] arr = notifyResponse.Notifications[i];
                        if (arr == null || arr.Length < 2)
                            continue;
                        string name = arr[0];
                        string data = arr[1];
                        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(data))
                            continue;

                        if (p_Log.IsVerboseEnabled)
                            p_Log.Verbose(string.Format(
                                "PollNotifications: name={0} data.Length={1}",
                                name, data.Length));

                        var parseResult = m_Formatter.ParseOutOfBand(name, data);
                        if (p_Log.IsDebugEnabled)
                            p_Log.Debug(string.Format(
                                "PollNotification: name={0} result={1}",
                                name, parseResult));
                    }
                }
                return result.Result;
            }
        }

        private async Task PollNotificationsWorker()
        {
            p_Log.Verbose("PollNotificationsWorker()");
            // Guards against a second polling loop.
            if (m_workerRunning)
            {
                p_Log.Error("PollNotificationsWorker already active");
                return;
            }
            WPResult result = WPResult.Success;
            m_workerRunning = true;
            try
            {
                // The loop ends when the flag is cleared, the state leaves Open, or a poll fails.
                // The finally block then sets Closed with the last result's code, which is Success
                // when no poll failed.
                while (m_workerRunning && State == ConnectionState.Open)
                {
                    result = await PollNotifications()
                        .SuppressContextFlow();
                    if (!result)
                    {
                        p_Log.Warn(string.Format("PollNotificationsWorker: {0}", result));
                        return;
                    }
                }
            }
            finally
            {
                m_workerRunning = false;
                SetState(ConnectionState.Closed, result.Code);
                p_Log.Verbose("PollNotificationsWorker: exit");
            }
        }
    }
}
