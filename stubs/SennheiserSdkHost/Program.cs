// Stand-in for the Sennheiser SDK program ("Wonder"), which the Sennheiser plug-in starts from the
// SDK's install folder and talks to over a socket: NUL-terminated XML packets on 127.0.0.1, on the
// port named in Configuration.xml beside this program. It answers every request with its
// acknowledgement (success), greets every connection with EvtSocketConnected, and plays the
// headset side for connections that did not register (ReqEstablishConnection): they get a copy of
// every packet the registered soft-phones send, and the events they send go to the soft-phones.
// Every packet received is written to standard output.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace SennheiserSdkHost
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Configuration.xml");
            var port = (int)XDocument.Load(config).Descendants("Port").First();
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:" + port);
            while (true)
            {
                var connection = new Connection(listener.AcceptTcpClient());
                new Thread(connection.Run) { IsBackground = true }.Start();
            }
        }
    }

    internal class Connection
    {
        private static readonly List<Connection> ms_connections = new List<Connection>();
        private static int ms_nextSfId;

        // Requests whose acknowledgement has another name than the request.
        private static readonly Dictionary<string, string> ms_ackNames = new Dictionary<string, string>
        {
            { "ReqFirstIncomingCall", "AckIncomingCall" },
            { "ReqDNDIncomingCallAccepted", "AckInCallAccepted" }
        };

        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private int _sfId;

        public Connection(TcpClient client)
        {
            _client = client;
            _stream = client.GetStream();
        }

        private bool IsRegistered => _sfId != 0;

        public void Run()
        {
            lock (ms_connections)
                ms_connections.Add(this);
            try
            {
                Send(new XElement("EvtSocketConnected", new XElement("ReturnCode", 0)));
                var packet = new MemoryStream();
                var buffer = new byte[4096];
                int count;
                while ((count = _stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (var i = 0; i < count; i++)
                    {
                        if (buffer[i] != 0)
                        {
                            packet.WriteByte(buffer[i]);
                            continue;
                        }
                        if (packet.Length > 0 && !Received(XElement.Load(new MemoryStream(packet.ToArray()))))
                            return;
                        packet.SetLength(0);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Connection failed: " + e.Message);
            }
            finally
            {
                lock (ms_connections)
                    ms_connections.Remove(this);
                _client.Close();
            }
        }

        /// <summary>
        /// Handles one packet; false ends the connection.
        /// </summary>
        private bool Received(XElement packet)
        {
            var name = packet.Name.LocalName;
            Console.WriteLine("<- " + packet.ToString(SaveOptions.DisableFormatting));

            if (name.StartsWith("Evt"))
            {
                foreach (var softphone in Others(c => c.IsRegistered))
                {
                    packet.SetElementValue("SFID", softphone._sfId);
                    softphone.Send(packet);
                }
                return true;
            }

            if (IsRegistered)
                foreach (var headset in Others(c => !c.IsRegistered))
                    headset.Send(packet);

            if (!name.StartsWith("Req"))
                return true;

            if (name == "ReqEstablishConnection")
                _sfId = Interlocked.Increment(ref ms_nextSfId);

            if (!ms_ackNames.TryGetValue(name, out var ackName))
                ackName = "Ack" + name.Substring(3);
            Send(new XElement(ackName,
                new XElement("ReqID", (string)packet.Element("ReqID")),
                new XElement("SFID", _sfId),
                new XElement("ReturnCode", 0)));
            return name != "ReqTerminateConnection";
        }

        private Connection[] Others(Func<Connection, bool> filter)
        {
            lock (ms_connections)
                return ms_connections.Where(c => c != this && filter(c)).ToArray();
        }

        private void Send(XElement packet)
        {
            var bytes = Encoding.UTF8.GetBytes(packet.ToString(SaveOptions.DisableFormatting) + "\0");
            try
            {
                lock (_stream)
                    _stream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception e)
            {
                Console.WriteLine("Send failed: " + e.Message);
            }
        }
    }
}
