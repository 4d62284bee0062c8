using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LanbeNo.Tests.Platform;
using Welnolin.LanbeNo;
using Welnolin.LanbeNo.Connections;
using Welnolin.LanbeNo.Softphone.Rtp;
using Xunit;

namespace LanbeNo.Tests.Sdk
{
    /// <summary>
    /// RTP over TCP against a media end on 127.0.0.1 that answers the HTTP Upgrade and then sends
    /// length-prefixed frames (the server stand-in carries no media).
    /// </summary>
    public class SoftphoneRtpTests
    {
        /// <summary>
        /// A 12-byte RTP packet; its length fits in the low byte of the two-byte length prefix, so
        /// the high byte is always 0.
        /// </summary>
        private static readonly byte[] Packet = { 0x80, 8, 0, 1, 0, 0, 0, 160, 0, 0, 0x12, 0x34 };

        [Fact]
        public void ReadsFramesWhoseLengthPrefixArrivesInTwoReads()
        {
            var log = ProgramPlatform.Start().GetLogWriter("Tests")["Sdk"];
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (var context = WPPlatform.CreateContext(log, new WPPlatformSettings { RemoteUri = new Uri("http://127.0.0.1:1/api") }))
            using (var manager = new SPRtpManager(log["Rtp"], context))
            using (var socket = new SPRtpTcpSocket(log["TCP"], manager))
            {
                manager.CreateSession(1);
                socket.SetRemoteEndPoint("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
                socket.Enabled = true;
                using (var peer = listener.AcceptTcpClient())
                {
                    // NoDelay and the pause after each write keep every Write call its own TCP
                    // segment, which the split-prefix check depends on.
                    peer.NoDelay = true;
                    var stream = peer.GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    // Consume the HTTP Upgrade request up to the blank line that ends its headers
                    // before answering.
                    while (reader.ReadLine().Length > 0) { }
                    Write(stream, Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\n\r\n"));
                    WaitFor(() => socket.State == ConnectionState.Open);

                    // Only the high byte of the first frame's two-byte prefix is sent here. With
                    // the pause in Write, the socket sees the prefix split across two reads.
                    Write(stream, new byte[] { 0 });
                    // The low byte completes the first prefix, followed by a second frame whose
                    // whole prefix arrives together with the first packet.
                    Write(stream, Concat(new byte[] { (byte)Packet.Length }, Packet, new byte[] { 0, (byte)Packet.Length }, Packet));

                    // Both frames must be counted, showing the split prefix was joined rather than
                    // dropped or misread.
                    WaitFor(() => (int)socket.SnapshotStatistics().Properties["PacketsReceived"] == 2);
                }
            }
            listener.Stop();
        }

        private static byte[] Concat(params byte[][] parts)
        {
            var all = new MemoryStream();
            foreach (var part in parts)
                all.Write(part, 0, part.Length);
            return all.ToArray();
        }

        private static void Write(Stream stream, byte[] data)
        {
            stream.Write(data, 0, data.Length);
            stream.Flush();
            // Gives the receiver time to read this chunk alone before the next one arrives.
            Thread.Sleep(200);
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls for up to 100 × 50 ms = 5 s, then asserts once more so a late success still
            // passes.
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(50);
            Assert.True(condition());
        }
    }
}
