// Stand-in for the log service and the call-home service that 001's LogService sends to (its
// "LogService" configuration section, "Url" and "CallHomeUrl", points it here). It listens on
// http://127.0.0.1:<port>/ and keeps every request LogService sends: log upload, log write and
// prepare (POST /upload, /write, /prepare) and call-home (GET /callhome/<app>), with their headers
// (the X-Welnolin-* values Base64-decoded) and their body (un-gzipped when sent gzip-encoded).
// Any other request gets 404. It reads HTTP/1.1 itself, one request per connection, because
// Mono's client sends a POST without a body with no Content-Length, which HttpListener refuses.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LogReceiver
{
    public sealed class LogReceiver : IDisposable
    {
        private readonly TcpListener m_Listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<Request> m_Received = new List<Request>();
        private readonly Thread m_Thread;

        /// <summary>
        /// The log service's base address (LogService/Url).
        /// </summary>
        public Uri Uri { get; }

        /// <summary>
        /// The call-home base address (LogService/CallHomeUrl).
        /// </summary>
        public Uri CallHomeUri => new Uri(Uri, "callhome/");

        public Request[] Received
        {
            get { lock (m_Received) return m_Received.ToArray(); }
        }

        public LogReceiver()
        {
            m_Listener.Start();
            Uri = new Uri("http://127.0.0.1:" + ((IPEndPoint)m_Listener.LocalEndpoint).Port + "/");
            m_Thread = new Thread(Run) { IsBackground = true, Name = "LogReceiver" };
            m_Thread.Start();
        }

        public void Dispose()
        {
            m_Listener.Stop();
            m_Thread.Join();
        }

        private void Run()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = m_Listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    // Stopped by Dispose.
                    return;
                }
                using (client)
                using (NetworkStream stream = client.GetStream())
                    Answer(stream);
            }
        }

        private void Answer(NetworkStream stream)
        {
            string[] lines = ReadHead(stream).Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] requestLine = lines[0].Split(' ');
            string method = requestLine[0];
            string action = requestLine[1].Split('?')[0].TrimStart('/');

            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                string name = lines[i].Substring(0, colon);
                string value = lines[i].Substring(colon + 1).Trim();
                // LogService sends every X-Welnolin-* value Base64-encoded (log URLs say so with ?base64).
                headers[name] = name.StartsWith("X-Welnolin-", StringComparison.OrdinalIgnoreCase) ? Encoding.UTF8.GetString(Convert.FromBase64String(value)) : value;
            }

            string text = "";
            if (headers.TryGetValue("Content-Length", out string length))
            {
                if (headers.ContainsKey("Expect"))
                    Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
                var body = new byte[int.Parse(length)];
                for (int read = 0; read < body.Length;)
                    read += stream.Read(body, read, body.Length - read);
                Stream content = new MemoryStream(body);
                if (headers.TryGetValue("Content-Encoding", out string encoding) && encoding == "gzip")
                    content = new GZipStream(content, CompressionMode.Decompress);
                using (var reader = new StreamReader(content, Encoding.UTF8))
                    text = reader.ReadToEnd();
            }

            bool known = method == "POST"
                ? action == "upload" || action == "write" || action == "prepare"
                : method == "GET" && action.StartsWith("callhome/", StringComparison.Ordinal);
            if (known)
            {
                lock (m_Received)
                    m_Received.Add(new Request(method, action, headers, text));
            }
            Write(stream, (known ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found") + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
        }

        /// <summary>
        /// The request line and headers, read byte by byte up to the empty line so that no body
        /// byte is taken.
        /// </summary>
        private static string ReadHead(NetworkStream stream)
        {
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
            {
                int b = stream.ReadByte();
                if (b < 0)
                    throw new IOException("connection closed inside the request head");
                head.Append((char)b);
            }
            return head.ToString(0, head.Length - 4);
        }

        private static void Write(NetworkStream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// One request as received: its method, its path without the leading slash and the query
        /// ("upload", "callhome/&lt;app&gt;"), its headers and its body text.
        /// </summary>
        public sealed class Request
        {
            public Request(string method, string action, IDictionary<string, string> headers, string body)
            {
                Method = method;
                Action = action;
                Headers = headers;
                Body = body;
            }

            public string Method { get; }
            public string Action { get; }
            public IDictionary<string, string> Headers { get; }
            public string Body { get; }
        }
    }
}
