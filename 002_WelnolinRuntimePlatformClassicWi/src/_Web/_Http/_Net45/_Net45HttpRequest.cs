/*
 * Wraps one HttpRequestMessage for the shared client. Caller headers collect in a private
 * dictionary and are copied into the message only when SendAsync runs, after any SetBody call has
 * created the content. The send completes as soon as the response headers arrive, and the response
 * wrapper then owns the HttpResponseMessage. A message can be sent only once, so each request
 * object supports one send.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Welnolin.Web.Http;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Web._Http._Net45
{
    [TODO("compression support")]
    internal sealed class _Net45HttpRequest: Welnolin.Web.Http.HttpRequest
    {
        private readonly LogWriter m_Log;

        private readonly System.Net.Http.HttpClient m_Client;
        private readonly _Net45HttpRequestHeaderCollection m_Headers;
        private readonly string m_method;
        private readonly HttpRequestMessage m_Request;
        private readonly Uri m_RequestUri;

        public _Net45HttpRequest(LogWriter log, System.Net.Http.HttpClient client, HttpRequestMessage request, string method, Uri requestUri)
        {
            m_Log = log;
            m_Client = client;
            m_method = method;
            m_RequestUri = requestUri;
            m_Request = request;
            m_Headers = new _Net45HttpRequestHeaderCollection();
        }

        public override long ContentLength
        {
            // Content is null until SetBody is called. It returns -1 when there is no body or the
            // length is unknown.
            get { return m_Request.Content?.Headers.ContentLength ?? -1; }
        }

        public override Web.Http.HttpHeaderCollection Headers
        {
            get { return m_Headers; }
        }

        public override string Method
        {
            get { return m_method; }
        }

        [TODO]
        public override int RequestTimeout
        {
            get { return 0; }
            set { }
        }

        public override Uri RequestUri
        {
            get { return m_RequestUri; }
        }

        public override bool UseBodyCompression
        {
            get
            {
                string encoding;
                // The comparison is exact, so "gzip" counts but "GZIP" does not.
                return m_Headers.TryGetString("Content-Encoding", out encoding) && encoding == "gzip";
            }
            set
            {
                if (value)
                {
                    m_Headers.Remove("Content-Encoding");
                }
                else
                {
                    m_Headers["Content-Encoding"] = "gzip";
                }
            }
        }

        public override void Dispose()
        {
            // Disposing the message also disposes its content, including a stream passed to
            // SetBody.
            m_Request.Dispose();
        }

        public override async Task<Result<HttpResponse>> SendAsync(CancellationToken cancellationToken)
        {
            // Must run before the send; a Content-Type header is dropped here when no body was
            // set.
            _Net45HttpUtility.PrepareHeaders(m_Headers, m_Request.Content, m_Request.Headers);
            // Non-success status codes do not throw and come back as an ordinary response, while
            // network errors and cancellation surface as exceptions from the task.
            var response = (await m_Client.SendAsync(m_Request, HttpCompletionOption.ResponseHeadersRead, cancellationToken));
            return new Result<HttpResponse>(new _Net45HttpResponse(response));
        }

        public override void SetBody(System.IO.Stream stream)
        {
            Constraints.NotNull(stream, "stream");
            // Replaces any earlier body, and the content is read from the stream's current
            // position when sending.
            m_Request.Content = new StreamContent(stream);
        }

        public override void SetBody(byte[] data)
        {
            Constraints.NotNull(data, "data");
            m_Request.Content = new ByteArrayContent(data);
        }
    }
}
