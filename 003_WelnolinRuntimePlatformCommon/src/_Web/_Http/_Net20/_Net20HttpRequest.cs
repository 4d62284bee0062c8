using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Welnolin.Web.Http;

namespace Welnolin.Runtime.Platform.Common._Web._Http._Net20
{
    /// <summary>
    /// Headers and body are collected first and handed to the HttpWebRequest on SendAsync, since
    /// it accepts some headers only through its own properties.
    /// </summary>
    internal sealed class _Net20HttpRequest : Welnolin.Web.Http.HttpRequest
    {
        private readonly LogWriter m_Log;
        private readonly HttpWebRequest m_Request;
        /// <summary>
        /// Headers are gathered apart from the request, since HttpWebRequest.Headers refuses
        /// restricted names such as Content-Type; PrepareHeaders moves them over at send time.
        /// </summary>
        private readonly WebHeaderCollection m_HeaderValues = new WebHeaderCollection();
        private readonly _Net20HttpHeaderCollection m_Headers;
        private Stream m_Body;

        public _Net20HttpRequest(LogWriter log, HttpWebRequest request, int timeout)
        {
            m_Log = log;
            m_Request = request;
            m_Headers = new _Net20HttpHeaderCollection(m_HeaderValues, false);
            RequestTimeout = timeout;
        }

        public override long ContentLength
        {
            // Counts only the bytes from the current position on; an absent or unseekable body
            // gives -1, an unknown length.
            get { return m_Body != null && m_Body.CanSeek ? m_Body.Length - m_Body.Position : -1; }
        }

        public override HttpHeaderCollection Headers
        {
            get { return m_Headers; }
        }

        public override string Method
        {
            get { return m_Request.Method; }
        }

        /// <summary>
        /// Milliseconds from the start of SendAsync until the response headers; zero or less waits
        /// without limit.
        /// </summary>
        public override int RequestTimeout
        { get; set; }

        public override Uri RequestUri
        {
            get { return m_Request.RequestUri; }
        }

        public override bool UseBodyCompression
        { get; set; }

        public override void Dispose()
        {
            // Disposes the body, so a stream passed to SetBody belongs to this request from then
            // on.
            m_Body?.Dispose();
        }

        /// <summary>
        /// An HTTP error status still gives a response; only a failure without one gives an error
        /// result. A cancelled token gives Cancelled and an elapsed RequestTimeout gives the timeout
        /// code.
        /// </summary>
        public override async Task<Result<HttpResponse>> SendAsync(CancellationToken cancellationToken = default)
        {
            if (m_Log.IsVerboseEnabled)
                m_Log.Verbose("SendAsync: " + this);

            // The linked source fires on either the caller's token or the timeout, and either one
            // aborts the HttpWebRequest, which then fails with RequestCanceled.
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            using (timeout.Token.Register(m_Request.Abort))
            {
                if (RequestTimeout > 0)
                    timeout.CancelAfter(RequestTimeout);

                try
                {
                    // Headers must be applied before the body is written, since the request's
                    // headers cannot change once its request stream is opened.
                    PrepareHeaders();

                    if (m_Body != null)
                        await WriteBodyAsync().SuppressContextFlow();
                    else if (Method == "POST" || Method == "PUT")
                        // Mono sends a body-less POST without Content-Length, which a server may
                        // refuse with 411 Length Required.
                        m_Request.ContentLength = 0;

                    var response = (HttpWebResponse)await m_Request.GetResponseAsync().SuppressContextFlow();
                    return new Result<HttpResponse>(new _Net20HttpResponse(response));
                }
                catch (WebException ex)
                {
                    // An HTTP error status arrives as a WebException that still carries the
                    // response; it is returned like any other response.
                    var response = ex.Response as HttpWebResponse;
                    if (response != null)
                        return new Result<HttpResponse>(new _Net20HttpResponse(response));

                    m_Log.Info("SendAsync: " + ex.Status + ": " + ex.Message);

                    // An abort caused by the timeout and not by the caller is reported as a
                    // timeout; every other failure goes through GetResult.
                    if (ex.Status == WebExceptionStatus.RequestCanceled && !cancellationToken.IsCancellationRequested && timeout.IsCancellationRequested)
                        return new Result<HttpResponse>(_Utility.Convert(WebExceptionStatus.Timeout), ex.Message);

                    return new Result<HttpResponse>(_Utility.GetResult(ex), null);
                }
                catch (Exception ex)
                {
                    m_Log.Info("SendAsync: " + ex.Message);
                    return new Result<HttpResponse>(_Utility.GetResult(ex), null);
                }
            }
        }

        public override void SetBody(Stream stream)
        {
            Constraints.NotNull(stream, "stream");
            m_Body = stream;
        }

        public override void SetBody(byte[] data)
        {
            Constraints.NotNull(data, "data");
            // The array is wrapped, not copied, so changing it before SendAsync changes what is
            // sent.
            m_Body = new MemoryStream(data, false);
        }

        private void PrepareHeaders()
        {
            foreach (string name in m_HeaderValues.AllKeys)
            {
                string value = m_HeaderValues[name];

                // These four names are restricted on HttpWebRequest and can only be set through
                // its properties; matching ignores case like the collection.
                switch (name.ToLowerInvariant())
                {
                    case "accept": m_Request.Accept = value; break;
                    case "content-type": m_Request.ContentType = value; break;
                    case "referer": m_Request.Referer = value; break;
                    case "user-agent": m_Request.UserAgent = value; break;
                    default: m_Request.Headers[name] = value; break;
                }
            }
        }

        private async Task WriteBodyAsync()
        {
            Stream body = m_Body;

            if (UseBodyCompression)
            {
                // The body is compressed up front so its length is known before it is sent.
                var compressed = new MemoryStream();
                // leaveOpen keeps the MemoryStream usable; disposing the GZipStream writes the
                // final block before the position is reset.
                using (var gzip = new GZipStream(compressed, CompressionMode.Compress, true))
                    await body.CopyToAsync(gzip).SuppressContextFlow();

                compressed.Position = 0;
                body = compressed;
                m_Request.Headers["Content-Encoding"] = "gzip";
            }

            // An unseekable body leaves ContentLength unset.
            if (body.CanSeek)
                m_Request.ContentLength = body.Length - body.Position;

            using (Stream stream = await m_Request.GetRequestStreamAsync().SuppressContextFlow())
                await body.CopyToAsync(stream).SuppressContextFlow();

            // Only the compressed copy is disposed here; the original body is left to Dispose.
            if (body != m_Body)
                body.Dispose();
        }
    }
}
