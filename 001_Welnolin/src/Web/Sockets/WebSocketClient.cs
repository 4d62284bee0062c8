/*
 * WebSocket client: OpenAsync takes a Uri and returns a Result holding an HttpResponse, SendAsync
 * sends text or bytes, and CloseAsync ends the connection.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Welnolin.Web.Sockets
{
    using Http;

    public interface WebSocketClient : IDisposable
    {
        ICredentials Credentials { get; set; }
        bool IsOpen { get; }

        /// <summary>
        /// SubProtocol and the headers from AddHeader are settable before OpenAsync is called.
        /// </summary>
        string SubProtocol { get; set; }

        bool UseDefaultCredentials { get; set; }

        Uri Uri { get; }

        void AddHeader(string name, string value);

        Task CloseAsync();

        /// <summary>
        /// This hands out a byte segment, the same type the second SendAsync overload takes.
        /// </summary>
        ArraySegment<byte> GetSendBuffer();

        [TODO("should not return HttpResponse")]
        Task<Result<HttpResponse>> OpenAsync(Uri uri, CancellationToken cancellationToken = default(CancellationToken));

        Task<int> SendAsync(string message);
        Task<int> SendAsync(ArraySegment<byte> data);
    }
}
