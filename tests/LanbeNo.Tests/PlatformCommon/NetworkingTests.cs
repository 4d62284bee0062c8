using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using LanbeNo.Tests.Platform;
using Welnolin;
using Welnolin.Net;
using Welnolin.Runtime;
using Welnolin.Runtime.Platform.Common;
using Xunit;

namespace LanbeNo.Tests.PlatformCommon
{
    public class NetworkingTests
    {
        /// <summary>
        /// One handler serves both socket kinds; each completes Received once, and TrySetResult
        /// ignores any later data.
        /// </summary>
        private sealed class Handler : TcpSocketDataHandler, UdpSocketDataHandler
        {
            public TcpSocket Tcp;
            public readonly TaskCompletionSource<string> Received = new TaskCompletionSource<string>();

            public void ConnectionClosed(ErrorCode code) { }

            /// <summary>
            /// Reads from Tcp's buffer, so Tcp must be assigned before data can arrive.
            /// </summary>
            public void DataReceived(int count) => Received.TrySetResult(Encoding.ASCII.GetString(Tcp.ReceiveBuffer, 0, count));

            public void DataReceived(UdpSocket socket, int rx, TransportAddress remoteAddress)
                => Received.TrySetResult(Encoding.ASCII.GetString(socket.ReceiveBuffer, 0, rx) + "@" + remoteAddress.Port);
        }

        /// <summary>
        /// Fails if nothing arrives within 5 s, instead of awaiting forever.
        /// </summary>
        private static async Task<string> Wait(Handler handler)
        {
            Assert.Same(handler.Received.Task, await Task.WhenAny(handler.Received.Task, Task.Delay(5000)));
            return handler.Received.Task.Result;
        }

        [Fact]
        public async Task TcpSocketSendsAndReceives()
        {
            var networking = ProgramPlatform.Start().Networking;
            // Port 0 lets the OS choose a free loopback port.
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            try
            {
                var handler = new Handler();
                using (var socket = handler.Tcp = networking.CreateTcpSocket(AF.IPv4, handler))
                {
                    // Accepting starts before the connect, so the connection is not missed.
                    var accept = server.AcceptTcpClientAsync();
                    Assert.Equal(ErrorCode.Success, (await socket.ConnectAsync("127.0.0.1", ((IPEndPoint)server.LocalEndpoint).Port)).Code);
                    using (var peer = await accept)
                    {
                        // The payload is written into the socket's own send buffer, and Send takes
                        // an offset and a count within it.
                        Encoding.ASCII.GetBytes("ping", 0, 4, socket.SendBuffer, 0);
                        Assert.Equal(4, socket.Send(0, 4).Value);
                        var buffer = new byte[4];
                        Assert.Equal(4, peer.GetStream().Read(buffer, 0, 4));
                        peer.GetStream().Write(Encoding.ASCII.GetBytes("pong"), 0, 4);

                        Assert.Equal("pong", await Wait(handler));
                    }
                }
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public async Task TcpRefusedConnectionIsConnectFailure()
        {
            var handler = new Handler();
            using (var socket = ProgramPlatform.Start().Networking.CreateTcpSocket(AF.IPv4, handler))
                Assert.Equal(ErrorCode.ConnectFailure, (await socket.ConnectAsync("127.0.0.1", WebReaderTests.FreePort())).Code);
        }

        [Fact]
        public async Task UdpSocketsExchangeDatagramOnLoopback()
        {
            // The program's own UDP socket receives with ReceiveMessageFromAsync, which Mono lacks;
            // the common platform's networking uses the portable one.
            var log = ProgramPlatform.Start().GetLogWriter("Tests");
            var handler = new Handler();
            using (var networking = new _Networking(new RuntimeObjectArgs(log)))
            using (var a = networking.CreateUdpSocket(AF.IPv4, handler))
            using (var b = networking.CreateUdpSocket(AF.IPv4, new Handler()))
            {
                // Bind with no arguments picks a port, which BoundPort then reports.
                Assert.True(a.Bind() && b.Bind());
                Assert.True(b.SetRemoteEndPoint("127.0.0.1", a.BoundPort));
                Encoding.ASCII.GetBytes("ping", 0, 4, b.SendBuffer, 0);
                Assert.Equal(4, b.Send(4));

                // The datagram's reported source port must be the sender's bound port.
                Assert.Equal("ping@" + b.BoundPort, await Wait(handler));
            }
        }

        [Fact]
        public async Task DnsResolvesLocalhost()
        {
            // Results are address strings.
            var addresses = await ProgramPlatform.Start().Networking.Dns.QueryIPRecords("localhost");

            Assert.Contains("127.0.0.1", addresses);
        }
    }
}
