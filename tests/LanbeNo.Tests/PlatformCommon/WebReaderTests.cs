using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using LanbeNo.Tests.Platform;
using Welnolin;
using Xunit;

namespace LanbeNo.Tests.PlatformCommon
{
    public class WebReaderTests
    {
        /// <summary>
        /// The port was free when the listener stopped; tests use it for a server they start
        /// themselves or to get a refused connection.
        /// </summary>
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public async Task GetsAndParsesJson()
        {
            var networking = ProgramPlatform.Start().Networking;
            int port = FreePort();
            string accept = null;

            using (var server = new HttpListener())
            {
                // HttpListener prefixes must end with "/".
                server.Prefixes.Add("http://127.0.0.1:" + port + "/");
                server.Start();
                var serve = Task.Run(async () =>
                {
                    var context = await server.GetContextAsync();
                    // The Accept header is captured so the test can check that the client asked
                    // for JSON.
                    accept = context.Request.Headers["Accept"];
                    // count is a JSON string, because the result type only holds string values.
                    var body = Encoding.UTF8.GetBytes("{\"name\":\"lanbe\",\"count\":\"2\"}");
                    context.Response.ContentType = "application/json";
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                });

                var result = await networking.GetWebResource<Dictionary<string, string>>(new Uri("http://127.0.0.1:" + port + "/directory"));
                // Awaiting the server task lets its exceptions fail the test.
                await serve;

                Assert.Equal(ErrorCode.Success, result.Code);
                Assert.Equal("lanbe", result.Value["name"]);
                Assert.Equal("application/json", accept);
            }
        }

        [Fact]
        public async Task RefusedConnectionIsConnectFailure()
        {
            var networking = ProgramPlatform.Start().Networking;

            var result = await networking.GetWebResource<Dictionary<string, string>>(new Uri("http://127.0.0.1:" + FreePort() + "/"));

            Assert.Equal(ErrorCode.ConnectFailure, result.Code);
        }
    }
}
