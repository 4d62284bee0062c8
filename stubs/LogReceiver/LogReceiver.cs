// Stand-in for the log service and the call-home service that 001's LogService sends to (its
// "LogService" configuration section, "Url" and "CallHomeUrl", points it here). It listens on
// http://127.0.0.1:<port>/ and keeps every request LogService sends: log upload, log write and
// prepare (POST /upload, /write, /prepare) and call-home (GET /callhome/<app>), with their headers
// (the X-Welnolin-* values Base64-decoded) and their body (un-gzipped when sent gzip-encoded).
// Any other request gets 404. It also runs as a program: LogReceiver.exe [port], printing each
// request it keeps.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LogReceiver
{
    public sealed class LogReceiver : IDisposable
    {
        private readonly HttpListener m_Listener = new HttpListener();
        private readonly List<Request> m_Received = new List<Request>();
        private readonly Thread m_Thread;
        private TextWriter m_Output;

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

        public static void Main(string[] args)
        {
            var receiver = new LogReceiver(args.Length > 0 ? int.Parse(args[0]) : 8081) { m_Output = Console.Out };
            Console.WriteLine("Listening on " + receiver.Uri + " (LogService/Url; CallHomeUrl " + receiver.CallHomeUri + "). Ctrl+C stops.");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Listens on 127.0.0.1 at the given port, or at a free one.
        /// </summary>
        public LogReceiver(int port = 0)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Uri = new Uri("http://127.0.0.1:" + port + "/");
            m_Listener.Prefixes.Add(Uri.ToString());
            m_Listener.Start();
            m_Thread = new Thread(Run) { IsBackground = true, Name = "LogReceiver" };
            m_Thread.Start();
        }

        public void Dispose()
        {
            m_Listener.Close();
            m_Thread.Join();
        }

        private void Run()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = m_Listener.GetContext();
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException)
                {
                    // Stopped by Dispose.
                    return;
                }
                try
                {
                    Answer(context);
                }
                catch (Exception ex)
                {
                    // A bad request (a client gone early, a header not in Base64) ends only itself.
                    m_Output?.WriteLine("Bad request: " + ex.Message);
                    context.Response.Abort();
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            string action = request.Url.AbsolutePath.TrimStart('/');

            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // LogService sends every X-Welnolin-* value Base64-encoded (log URLs say so with ?base64).
            foreach (string name in request.Headers)
                headers[name] = name.StartsWith("X-Welnolin-", StringComparison.OrdinalIgnoreCase) ? Encoding.UTF8.GetString(Convert.FromBase64String(request.Headers[name])) : request.Headers[name];

            Stream content = request.InputStream;
            if (headers.TryGetValue("Content-Encoding", out string encoding) && encoding == "gzip")
                content = new GZipStream(content, CompressionMode.Decompress);
            string text;
            using (var reader = new StreamReader(content, Encoding.UTF8))
                text = reader.ReadToEnd();

            bool known = request.HttpMethod == "POST"
                ? action == "upload" || action == "write" || action == "prepare"
                : request.HttpMethod == "GET" && action.StartsWith("callhome/", StringComparison.Ordinal);
            if (known)
            {
                lock (m_Received)
                    m_Received.Add(new Request(action, headers, text));
                m_Output?.WriteLine(request.HttpMethod + " " + action + ", body " + text.Length + " characters" + string.Concat(headers.Select(h => "\n  " + h.Key + ": " + h.Value)));
            }
            context.Response.StatusCode = known ? 200 : 404;
            context.Response.Close();
        }

        /// <summary>
        /// One request as received: its path without the leading slash and the query
        /// ("upload", "callhome/&lt;app&gt;"), its headers and its body text.
        /// </summary>
        public sealed class Request
        {
            public Request(string action, IDictionary<string, string> headers, string body)
            {
                Action = action;
                Headers = headers;
                Body = body;
            }

            public string Action { get; }
            public IDictionary<string, string> Headers { get; }
            public string Body { get; }
        }
    }
}
