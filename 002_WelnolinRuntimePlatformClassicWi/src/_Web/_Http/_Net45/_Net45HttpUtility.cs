/*
 * Copies a request's collected headers into the HttpRequestMessage just before sending, routing
 * Content-Type to the content headers and every other entry to the message headers.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using Welnolin.Web.Http;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Web._Http._Net45
{
    internal static class _Net45HttpUtility
    {
        public static void PrepareHeaders(HttpHeaderCollection input, HttpContent content, HttpHeaders messageHeaders)
        {
            HttpContentHeaders headers = null;
            if (content != null) headers = content.Headers;

            foreach (var entry in input)
            {
                // Matched case-insensitively. The value is parsed, so a malformed type throws
                // FormatException, and it is dropped when there is no content.
                if (entry.Key.ToLower() == "content-type")
                {
                    if (headers != null) headers.ContentType = MediaTypeHeaderValue.Parse(entry.Value);
                }
                else
                {
                    // Add validates each header; for example, "Accept" with "text/plain" lands on
                    // the request headers next to the client's default headers.
                    messageHeaders.Add(entry.Key, entry.Value);
                }
            }
        }
    }
}
