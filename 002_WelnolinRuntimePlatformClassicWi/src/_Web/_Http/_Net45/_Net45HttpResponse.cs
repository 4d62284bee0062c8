/*
 * Exposes a received HttpResponseMessage through the program's response type and owns it, so
 * Dispose releases the message. Content-related properties read the content headers, while Headers
 * covers only the message headers, so Content-Type and Content-Length are reached through their
 * own properties. Because the send completed at the headers, the body is read from the connection
 * only when a body method runs.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Web._Http._Net45
{
    internal sealed class _Net45HttpResponse : Welnolin.Web.Http.HttpResponse
    {
        private readonly Welnolin.Web.Http.HttpHeaderCollection m_Headers;
        private readonly System.Net.Http.HttpResponseMessage m_Response;

        public _Net45HttpResponse(System.Net.Http.HttpResponseMessage response)
        {
            Constraints.NotNull(response, "response");
            m_Response = response;
            m_Headers = new _Net45HttpResponseHeaderCollection(response);
        }

        public override string ContentDisposition
        {
            get
            {
                ContentDispositionHeaderValue x = m_Response.Content.Headers.ContentDisposition;

                if (x != null)
                {
                    // Returns the header in its text form, for example "attachment;
                    // filename=a.txt", and null when it is absent.
                    return x.ToString();
                }

                return null;
            }

            set
            {
                base.ContentDisposition = value;
            }
        }

        public override long ContentLength
        {
            get
            {
                // Returns -1 when the server sent no Content-Length, as with a chunked body.
                return m_Response.Content.Headers.ContentLength.GetValueOrDefault(-1);
            }
        }

        public override string ContentType
        {
            get
            {
                MediaTypeHeaderValue x = m_Response.Content.Headers.ContentType;

                if (x != null)
                {
                    return x.ToString();
                }

                return null;
            }

            set
            {
                base.ContentType = value;
            }
        }

        public override Welnolin.Web.Http.HttpHeaderCollection Headers
        {
            get { return m_Headers; }
        }

        public override int StatusCode
        {
            // The numeric code from the status enum; for example, NotFound gives 404.
            get { return (int)m_Response.StatusCode; }
        }

        public override string StatusText
        {
            get { return m_Response.ReasonPhrase; }
        }

        public override void Dispose()
        {
            m_Response.Dispose();
        }

        public override async Task CopyBodyToAsync(System.IO.Stream stream, CancellationToken cancellationToken)
        {
            // The source stream is disposed after copying, but the destination is only flushed and
            // stays open for the caller.
            using (Stream src = await m_Response.Content.ReadAsStreamAsync().SuppressContextFlow())
            {
                // Copies in 4096-byte chunks and stops with an exception when the token is
                // cancelled.
                await src.CopyToAsync(stream, 4096, cancellationToken).SuppressContextFlow();
                await stream.FlushAsync(cancellationToken).SuppressContextFlow();
            }
        }

        public override async Task<Stream> GetBodyStreamAsync()
        {
            // The caller owns the returned stream and should dispose it.
            return await m_Response.Content.ReadAsStreamAsync().SuppressContextFlow();
        }

        public override async Task<string> GetBodyStringAsync()
        {
            // Reads the whole body into memory, decoding with the charset from Content-Type when
            // one is given.
            return await m_Response.Content.ReadAsStringAsync().SuppressContextFlow();
        }
    }
}
