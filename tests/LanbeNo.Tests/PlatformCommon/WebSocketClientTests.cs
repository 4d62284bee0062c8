using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using LanbeNo.Tests.Platform;
using Welnolin;
using Welnolin.Web.Sockets;
using WebSocketSharp;
using WebSocketSharp.Server;
using Xunit;

namespace LanbeNo.Tests.PlatformCommon
{
    public class WebSocketClientTests
    {
        private sealed class Echo : WebSocketBehavior
        {
            /// <summary>
            /// With Protocol set, the server accepts only clients that ask for the "test"
            /// sub-protocol.
            /// </summary>
            public Echo() { Protocol = "test"; }

            /// <summary>
            /// Echoes the raw bytes, so the reply equals what was sent.
            /// </summary>
            protected override void OnMessage(MessageEventArgs e) => Send(e.RawData);
        }

        private sealed class Handler : WebSocketMessageHandler
        {
            public readonly TaskCompletionSource<string> Received = new TaskCompletionSource<string>();
            public readonly TaskCompletionSource<ErrorCode> Closed = new TaskCompletionSource<ErrorCode>();

            /// <summary>
            /// Completes once; a second close report is ignored.
            /// </summary>
            public void ConnectionClosed(WebSocketClient client, ErrorCode code) => Closed.TrySetResult(code);

            public void MessageReceived(WebSocketClient client, WebSocketMessageKind kind, ArraySegment<byte> data)
                => Received.TrySetResult(Encoding.UTF8.GetString(data.Array, data.Offset, data.Count));
        }

        [Fact]
        public async Task SendsAndReceivesThenReportsServerClose()
        {
            var networking = ProgramPlatform.Start().Networking;
            int port = WebReaderTests.FreePort();
            var server = new WebSocketServer(IPAddress.Loopback, port);
            server.AddWebSocketService<Echo>("/echo");
            server.Start();
            try
            {
                var handler = new Handler();
                using (var client = networking.CreateWebSocketClient(handler))
                {
                    // Must match the server behavior's Protocol, or the handshake fails.
                    client.SubProtocol = "test";
                    var opened = await client.OpenAsync(new Uri("ws://127.0.0.1:" + port + "/echo"));
                    Assert.Equal(ErrorCode.Success, opened.Code);

                    // SendAsync reports the bytes sent: "hello" is 5.
                    Assert.Equal(5, await client.SendAsync("hello"));
                    Assert.Same(handler.Received.Task, await Task.WhenAny(handler.Received.Task, Task.Delay(5000)));
                    Assert.Equal("hello", handler.Received.Task.Result);

                    // Stopping the server closes the connection from the server side, which must
                    // reach the handler as ConnectionClosed.
                    server.Stop();
                    Assert.Same(handler.Closed.Task, await Task.WhenAny(handler.Closed.Task, Task.Delay(5000)));
                    Assert.Equal(ErrorCode.ConnectionClosed, handler.Closed.Task.Result);
                    Assert.False(client.IsOpen);
                }
            }
            finally
            {
                // Also stops the server when an assertion fails before the stop inside the try.
                server.Stop();
            }
        }

        [Fact]
        public async Task RefusedConnectionIsConnectFailure()
        {
            var networking = ProgramPlatform.Start().Networking;

            using (var client = networking.CreateWebSocketClient(new Handler()))
            {
                client.SubProtocol = "test";
                // Nothing listens on the port, so opening must fail with ConnectFailure.
                var opened = await client.OpenAsync(new Uri("ws://127.0.0.1:" + WebReaderTests.FreePort() + "/echo"));

                Assert.Equal(ErrorCode.ConnectFailure, opened.Code);
            }
        }
    }
}
