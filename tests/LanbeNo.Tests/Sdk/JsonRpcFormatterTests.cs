/*
 * Drives the JSON-RPC formatter directly, without a connection. Each test builds a context whose
 * remote address is never opened, with a formatter bound to its connection and to a shared
 * RequestHandler. The send direction is checked with FormatText. The receive direction is checked
 * by registering a wait object for a ping, whose Id the reply text then names, and feeding reply
 * text to Parse. Parse routes a reply to the waiter with a matching id and applies notifications
 * to the context's objects.
 */
using System;
using System.Text;
using LanbeNo.Tests.Platform;
using Welnolin;
using Welnolin.LanbeNo;
using Welnolin.LanbeNo.Connections;
using Welnolin.LanbeNo.Connections.Formatters;
using Welnolin.LanbeNo.Schema;
using Welnolin.LanbeNo.Schema.Core;
using Welnolin.LanbeNo.Sessions;
using Xunit;

namespace LanbeNo.Tests.Sdk
{
    public class JsonRpcFormatterTests
    {
        private readonly WPContext m_Context;
        private readonly RequestHandler m_Handler = new RequestHandler();
        private readonly JsonRpcFormatter m_Formatter;

        public JsonRpcFormatterTests()
        {
            var log = ProgramPlatform.Start().GetLogWriter("Tests")["Sdk"];
            // Loopback port 1 only fills in the required RemoteUri. The formatter is fed text and
            // never sends.
            m_Context = WPPlatform.CreateContext(log, new WPPlatformSettings { RemoteUri = new Uri("http://127.0.0.1:1/api") });
            m_Formatter = new JsonRpcFormatter(log, m_Context.Connection, m_Handler);
        }

        [Fact]
        public void FramesRequestWithIdAndAtomName()
        {
            // 7 becomes the JSON "id", and the request type becomes "method":"ping".
            var text = m_Formatter.FormatText(new PingRequest(), 7, Encoding.UTF8);

            // Only the prefix is compared, because the Utc value holds the current time.
            Assert.StartsWith("{\"jsonrpc\":\"2.0\",\"id\":7,\"method\":\"ping\",\"params\":{\"Utc\":", text);
        }

        [Fact]
        public void BatchRoutesReplyToItsWaiterAndNotificationToTheContext()
        {
            using (var wait = m_Handler.RegisterWaitObject(new PingRequest()))
            {
                // A batch array holds one notification without an id and one reply whose id is the
                // waiter's. Both must be handled in one Parse.
                var result = m_Formatter.Parse("[{\"jsonrpc\":\"2.0\",\"method\":\"object-created\",\"params\":{\"Object\":{\"ObjectType\":\"WPSession\",\"ObjectId\":\"s1\"}}}," +
                    "{\"jsonrpc\":\"2.0\",\"id\":" + wait.Id + ",\"result\":{\"Utc\":\"2026-01-02T03:04:05Z\"}}]");

                Assert.True(result);
                Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), wait.Response.Utc);
                Assert.IsType<WPSession>(m_Context.Objects.GetObject("s1"));
                // Only the first element counts as a notification, so the count is exactly 1.
                Assert.Equal(1, m_Formatter.NotificationsReceivedCount);
            }
        }

        [Fact]
        public void ErrorReplyTurnsIntoTheErrorCodeItsCauseNames()
        {
            using (var wait = m_Handler.RegisterWaitObject(new PingRequest()))
            {
                // The error sits inside "result", and its Cause string, not the numeric 401,
                // decides the error code.
                m_Formatter.Parse("{\"jsonrpc\":\"2.0\",\"id\":" + wait.Id + ",\"result\":{\"Error\":{\"Code\":401,\"Cause\":\"AUTH_FAILURE\",\"Message\":\"no\"}}}");

                Assert.Equal(ErrorCode.AUTH_FAILURE, wait.Response.Error.AsResult().Code);
            }
        }

        [Fact]
        public void UnknownMethodErrorBecomesNotImplemented()
        {
            using (var wait = m_Handler.RegisterWaitObject(new PingRequest()))
            {
                // The JSON-RPC "method not found" code -32601 in a top-level "error" maps to
                // NotImplemented.
                m_Formatter.Parse("{\"jsonrpc\":\"2.0\",\"id\":" + wait.Id + ",\"error\":{\"code\":-32601,\"message\":\"Method not found\"}}");

                Assert.Equal(ErrorCode.NotImplemented, wait.Response.Error.AsResult().Code);
            }
        }

        [Fact]
        public void AReplyAfterTheCloseWokeItsWaiterKeepsTheCloseError()
        {
            using (var wait = m_Handler.RegisterWaitObject(new PingRequest()))
            {
                // SetWaitObjects wakes every waiter with the close error first. The later reply
                // for the same id must not replace that response.
                m_Handler.SetWaitObjects(new ErrorResponse { Error = new ErrorInfo { Code = 480, Message = "Local connection closed" } });
                m_Formatter.Parse("{\"jsonrpc\":\"2.0\",\"id\":" + wait.Id + ",\"result\":{\"Utc\":\"2026-01-02T03:04:05Z\"}}");

                Assert.Equal(480, wait.Response.Error.Code);
            }
        }
    }
}
