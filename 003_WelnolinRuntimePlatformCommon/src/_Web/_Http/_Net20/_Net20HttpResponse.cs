using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Welnolin.Runtime.Platform.Common._Web._Http._Net20
{
    internal sealed class _Net20HttpResponse : Welnolin.Web.Http.HttpResponse
    {
        private readonly Welnolin.Web.Http.HttpHeaderCollection m_Headers;
        private readonly HttpWebResponse m_Response;

        public _Net20HttpResponse(HttpWebResponse response)
        {
            Constraints.NotNull(response, "response");
            m_Response = response;
            m_Headers = new _Net20HttpHeaderCollection(response.Headers, true);
        }

        public override long ContentLength
        {
            // -1 when the server sent no Content-Length.
            get { return m_Response.ContentLength; }
        }

        public override Welnolin.Web.Http.HttpHeaderCollection Headers
        {
            get { return m_Headers; }
        }

        public override int StatusCode
        {
            get { return (int)m_Response.StatusCode; }
        }

        public override string StatusText
        {
            get { return m_Response.StatusDescription; }
        }

        public override void Dispose()
        {
            m_Response.Dispose();
        }

        public override async Task CopyBodyToAsync(Stream stream, CancellationToken cancellationToken = default)
        {
            // The body stream is disposed after copying; the target is flushed and left open.
            using (Stream src = m_Response.GetResponseStream())
            {
                // Cancellation stops the copy, and the response stream is still disposed by the
                // using block.
                await src.CopyToAsync(stream, 4096, cancellationToken).SuppressContextFlow();
                await stream.FlushAsync(cancellationToken).SuppressContextFlow();
            }
        }

        public override Task<Stream> GetBodyStreamAsync()
        {
            // The stream is not disposed here; the caller must dispose it or this response.
            return Task.FromResult(m_Response.GetResponseStream());
        }

        /// <summary>
        /// Decodes with the charset of Content-Type, or UTF-8 when none is given.
        /// </summary>
        public override async Task<string> GetBodyStringAsync()
        {
            Encoding encoding = Encoding.UTF8;
            string contentType = m_Response.ContentType;
            // CharacterSet is read only when Content-Type names a charset; otherwise UTF-8 holds.
            if (contentType != null && contentType.IndexOf("charset=", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // An unknown charset name keeps UTF-8 instead of failing the read.
                try { encoding = Encoding.GetEncoding(m_Response.CharacterSet); }
                catch (ArgumentException) { }
            }

            // StreamReader still honours a byte order mark over the chosen encoding.
            using (var reader = new StreamReader(m_Response.GetResponseStream(), encoding))
                return await reader.ReadToEndAsync().SuppressContextFlow();
        }
    }
}
