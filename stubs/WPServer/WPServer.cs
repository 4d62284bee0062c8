// Stand-in for the telephony/presence server that the client library (Welnolin.LanbeNo) talks to:
// JSON-RPC 2.0 over WebSocket (sub-protocol vnd.welnolin.wp-api+json-rpc) or HTTP long polling on
// http://127.0.0.1:<port>/api, with HTTP Digest log-on of the users in its data file. This file holds
// the transport: connections, sessions with their own notification queues, the dispatch of the
// requests the client's jobs send (any other method answers error -32601 in a session), the HTTP
// GETs (channel list for discovery, files of the data folder) and the password reset without a
// session. It also runs as a program: WPServer.exe [port].
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;
using AuthenticationSchemes = WebSocketSharp.Net.AuthenticationSchemes;

namespace WPServer
{
    public sealed partial class WPServer : IDisposable
    {
        private const string SubProtocol = "vnd.welnolin.wp-api+json-rpc";
        private const string ResetPath = "/api/sec/reset/";

        private readonly HttpServer m_Http;
        private readonly object m_lock = new object();
        private readonly string m_Folder = Path.GetDirectoryName(typeof(WPServer).Assembly.Location);
        private readonly List<Session> m_Sessions = new List<Session>();
        private readonly Dictionary<long, Key> m_Keys = new Dictionary<long, Key>();
        private readonly RSACryptoServiceProvider m_Rsa = new RSACryptoServiceProvider(2048);
        private TextWriter m_Output;
        private bool m_stopped;
        private DateTime m_lastRequest;
        private int m_sessions;
        private int m_counter;

        public int Port { get; }

        public Uri HttpUri => new Uri("http://127.0.0.1:" + Port + "/api");

        public Uri WebSocketUri => new Uri("ws://127.0.0.1:" + Port + "/api");

        public static void Main(string[] args)
        {
            var server = new WPServer(args.Length > 0 ? int.Parse(args[0]) : 8080) { m_Output = Console.Out };
            Console.WriteLine("Listening on " + server.HttpUri + " (web socket " + server.WebSocketUri + "); users: " + string.Join(", ", server.m_Accounts.Select(a => a.UserName)) + ". Ctrl+C stops.");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Listens on 127.0.0.1 at the given port, or at a free one; reads wpserver.json beside it.
        /// </summary>
        public WPServer(int port = 0)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Port = port;
            using (var reader = new JsonTextReader(File.OpenText(Path.Combine(m_Folder, "wpserver.json"))) { DateParseHandling = DateParseHandling.None })
                Load(JObject.Load(reader));

            m_Http = new HttpServer(IPAddress.Loopback, Port);
            m_Http.Log.Output = (data, file) => { };
            // Requests log on with HTTP Digest (the client sends no Basic); a wrong password is
            // refused with 401. Plain GETs (channel list, files) and the password reset of a user
            // who cannot log on go without: HttpServer offers no per-request choice, its listener does.
            m_Http.AuthenticationSchemes = AuthenticationSchemes.Digest;
            m_Http.Realm = "api";
            m_Http.UserCredentialsFinder = identity =>
            {
                lock (m_lock)
                {
                    var account = AccountNamed(identity.Name);
                    return account == null ? null : new WebSocketSharp.Net.NetworkCredential(account.UserName, account.Password);
                }
            };
            var listener = (WebSocketSharp.Net.HttpListener)typeof(HttpServer).GetField("_listener", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m_Http);
            listener.AuthenticationSchemeSelector = r =>
            {
                m_lastRequest = DateTime.UtcNow;
                return (r.HttpMethod == "GET" && !r.IsWebSocketRequest) || r.Url.AbsolutePath.Contains(ResetPath)
                    ? AuthenticationSchemes.Anonymous : AuthenticationSchemes.Digest;
            };
            m_Http.OnGet += OnGet;
            m_Http.OnPost += OnPost;
            m_Http.AddWebSocketService("/api", () => new Socket(this));
            m_Http.Start();
        }

        public void Dispose()
        {
            lock (m_lock)
            {
                m_stopped = true;
                Monitor.PulseAll(m_lock);
            }
            // A request that a client had on its way when it closed (a poll, or the softphone
            // start that the client library sends by itself after a session starts) still comes
            // in, and websocket-sharp's listener, reading one while it stops, throws on a pool
            // thread and so ends the process. The stop waits until no request has come for a
            // quarter of a second.
            var quiet = TimeSpan.FromMilliseconds(250);
            for (var i = 0; i < 8 && (i == 0 || DateTime.UtcNow - m_lastRequest < quiet); i++)
                Thread.Sleep(quiet);
            m_Http.Stop();
            m_Rsa.Dispose();
        }

        /// <summary>
        /// Answers one JSON-RPC message of a logged-on user (and of the session of its web socket).
        /// </summary>
        private string Handle(string text, string userName, Socket socket)
        {
            JObject request;
            using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
                request = JObject.Load(reader);
            var method = (string)request["method"];
            var p = request["params"] as JObject ?? new JObject();
            JObject result;
            try
            {
                if (method == "poll-notifications")
                    result = Poll(userName, (int?)p["TimeoutSeconds"] ?? 20);
                else
                    lock (m_lock)
                    {
                        var account = AccountNamed(userName);
                        var session = socket != null ? socket.Session : m_Sessions.LastOrDefault(s => s.User == account && s.Socket == null);
                        result = Dispatch(method, p, account, session, socket);
                        SyncAll();
                    }
            }
            catch (Exception ex)
            {
                result = Error(500, "SERVER_FAILURE", ex.Message);
            }
            var reply = result == null
                ? new JObject { ["jsonrpc"] = "2.0", ["id"] = request["id"], ["error"] = new JObject { ["code"] = -32601, ["message"] = "Method not found" } }
                : new JObject { ["jsonrpc"] = "2.0", ["id"] = request["id"], ["result"] = result };
            return reply.ToString(Formatting.None);
        }

        private JObject Dispatch(string method, JObject p, Account account, Session session, Socket socket)
        {
            switch (method)
            {
            case "ping":
                return new JObject { ["Utc"] = DateTime.UtcNow };
            case "session-start":
                return StartSession(p, account, socket);
            case "sec-key":
                return CreateKey(p, account);
            case "sec-secret-apply":
                return ApplySecret(p);
            case "sec-reset":
                return Reset((string)p["Tokens"]?[0], (int?)p["Intent"] ?? 1) ?? new JObject();
            case "app-info":
                return new JObject { ["Application"] = UpdateFor(p["App"]) };
            }
            if (session == null)
                return Error(403, "Forbidden", "no session");
            var pov = (string)p["PointOfView"] ?? session.User.Ref;
            switch (method)
            {
            case "session-stop":
                EndSession(session);
                return new JObject();
            case "data-search":
                return Search(p, pov);
            case "data-object-query":
                return Query(p, pov);
            case "data-object-create":
                return CreateDataObject(p, pov);
            case "data-object-update":
                return UpdateDataObject(p, pov);
            case "data-object-delete":
                return DeleteDataObject(p, pov);
            case "data-object-invoke":
                return Invoke(p, pov);
            case "xml-get":
                return m_Documents.TryGetValue(((string)p["POV"] ?? session.User.Ref) + "/" + p["Key"], out var xml)
                    ? new JObject { ["XmlString"] = xml } : Error(404, "ObjectNotFound", "no document " + p["Key"]);
            case "xml-post":
                m_Documents[((string)p["POV"] ?? session.User.Ref) + "/" + p["Key"]] = (string)p["XmlString"];
                return new JObject();
            case "monitor-start":
                return StartMonitor(p, session);
            case "monitor-target-add":
            case "monitor-target-remove":
                return ChangeMonitorTargets(p, session, method == "monitor-target-add");
            case "monitor-stop":
                return session.Monitors.RemoveAll(m => m.Id == (string)p["MonitorId"]) > 0 ? new JObject() : Error(404, "ObjectNotFound", "no monitor " + p["MonitorId"]);
            case "presence-clear":
                return ClearPresence(p, session);
            case "t-group-logon":
            case "t-group-logoff":
                return LogOnGroups(p, session, method == "t-group-logon");
            default:
                return DispatchCall(method, p, session);
            }
        }

        private JObject StartSession(JObject p, Account account, Socket socket)
        {
            if (account.MustChangePassword)
                return Error(403, "ChangeUserPassword", "password expired");
            var session = new Session { Id = "s" + ++m_sessions, User = account, Socket = socket };
            if (socket != null)
                socket.Session = session;
            else
                // The user's polls go to the newest long-polling session, so an older one is over.
                foreach (var old in m_Sessions.Where(s => s.User == account && s.Socket == null).ToList())
                    EndSession(old);
            m_Sessions.Add(session);
            var modules = new JArray("Core/7", "WPSession", "MModule", "security");
            if (account.Softphone)
                modules.Add("SPModule");
            return new JObject
            {
                ["SessionId"] = session.Id,
                ["EnabledModules"] = modules,
                ["EnabledDataObjects"] = new JArray(m_Classes),
                ["IdentityDataObject"] = Find(account.Ref, "user", account.Id).A,
                ["AppInfo"] = UpdateFor(p["App"])
            };
        }

        /// <summary>
        /// A closed socket or a session-stop ends the session: its soft-phone line leaves its calls,
        /// and a poll still waiting on it returns.
        /// </summary>
        private void EndSession(Session session)
        {
            session.Ended = true;
            m_Sessions.Remove(session);
            if (session.Socket != null)
                session.Socket.Session = null;
            LineGone(session);
            Monitor.PulseAll(m_lock);
        }

        private JObject CreateKey(JObject p, Account account)
        {
            var key = new Key { Id = ++m_counter, User = account, Intent = (int?)p["Intent"] ?? 1, Opaque = "o" + m_counter };
            m_Keys[key.Id] = key;
            return new JObject { ["Algorithm"] = "RSA", ["CspBlob"] = Hex(m_Rsa.ExportCspBlob(false)), ["KeyId"] = key.Id, ["Opaque"] = key.Opaque, ["RequireToken"] = true, ["ExpiresUtc"] = DateTime.UtcNow.AddMinutes(5) };
        }

        /// <summary>
        /// Applies a new password or PIN (by the key's intent); the token must be the current one.
        /// </summary>
        private JObject ApplySecret(JObject p)
        {
            if (!m_Keys.TryGetValue((long)p["KeyId"], out var key))
                return Error(403, "AUTH_FAILURE", "unknown key");
            var pin = key.Intent == 2;
            if (Decrypt((string)p["Token"]) != (pin ? key.User.PIN : key.User.Password) + key.Opaque)
                return Error(403, "AUTH_FAILURE", pin ? "wrong PIN" : "wrong password");
            var secret = Decrypt((string)p["Content"]);
            secret = secret.Substring(0, secret.Length - key.Opaque.Length);
            if (pin)
                key.User.PIN = secret;
            else
            {
                key.User.Password = secret;
                key.User.MustChangePassword = false;
            }
            m_Keys.Remove(key.Id);
            return new JObject();
        }

        /// <summary>
        /// Forgot password: the user gets a new one-time password (written to the console of the
        /// program) that must be changed at the next log-on; a PIN reset sets a new PIN.
        /// </summary>
        private JObject Reset(string userName, int intent)
        {
            var account = AccountNamed(userName);
            if (account == null)
                return Error(404, "ObjectNotFound", "unknown user " + userName);
            var secret = new Random().Next(100000, 999999).ToString();
            if (intent == 2)
                account.PIN = secret;
            else
            {
                account.Password = secret;
                account.MustChangePassword = true;
            }
            m_Output?.WriteLine((intent == 2 ? "New PIN of " : "New password of ") + account.UserName + ": " + secret);
            return null;
        }

        /// <summary>
        /// Waits for the notifications of the long-polling session of the user; a poll left over
        /// from a session that has ended takes nothing from the next one.
        /// </summary>
        private JObject Poll(string userName, int timeoutSeconds)
        {
            var end = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            lock (m_lock)
            {
                var account = AccountNamed(userName);
                var session = m_Sessions.LastOrDefault(s => s.User == account && s.Socket == null);
                if (session == null)
                    return Error(403, "Forbidden", "no session");
                for (var left = end - DateTime.UtcNow; session.Queue.Count == 0 && !session.Ended && !m_stopped && left > TimeSpan.Zero; left = end - DateTime.UtcNow)
                    Monitor.Wait(m_lock, left);
                var list = new JArray(session.Queue.Select(n => new JArray(n[0], n[1])));
                session.Queue.Clear();
                return new JObject { ["FormatToString"] = true, ["Notifications"] = list };
            }
        }

        /// <summary>
        /// Sends a notification to a session: at once over its web socket, else into its queue.
        /// </summary>
        private void Notify(Session session, string method, JObject p)
        {
            if (session.Socket != null)
                session.Socket.SendText("{\"jsonrpc\":\"2.0\",\"method\":\"" + method + "\",\"params\":" + p.ToString(Formatting.None) + "}");
            else
            {
                session.Queue.Add(new[] { method, p.ToString(Formatting.None) });
                Monitor.PulseAll(m_lock);
            }
        }

        private Account AccountNamed(string userName)
        {
            return m_Accounts.FirstOrDefault(a => string.Equals(a.UserName, userName, StringComparison.OrdinalIgnoreCase));
        }

        private static JObject Error(int code, string cause, string message)
        {
            return new JObject { ["Error"] = new JObject { ["Code"] = code, ["Cause"] = cause, ["Message"] = message } };
        }

        private string Decrypt(string hex)
        {
            var data = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
            return Encoding.UTF8.GetString(m_Rsa.Decrypt(data, false));
        }

        private static string Hex(byte[] data)
        {
            return BitConverter.ToString(data).Replace("-", "");
        }

        private void OnPost(object sender, HttpRequestEventArgs e)
        {
            // The request stream is left open: websocket-sharp reads it to its end before it keeps
            // the connection alive, and closing it would close the connection that the reply
            // promises to keep alive for the client's next request.
            var text = new StreamReader(e.Request.InputStream, Encoding.UTF8).ReadToEnd();
            var path = e.Request.Url.AbsolutePath;
            if (path.Contains(ResetPath))
            {
                // The client puts the reset path after the server's API path (/api/api/sec/reset/<user>).
                JObject error;
                lock (m_lock)
                    error = Reset(Uri.UnescapeDataString(path.Substring(path.IndexOf(ResetPath) + ResetPath.Length)), 1);
                Write(e.Response, error == null ? 200 : 404, "application/json", Encoding.UTF8.GetBytes(error?.ToString(Formatting.None) ?? "{}"));
            }
            else
                Write(e.Response, 200, "application/vnd.welnolin.wp-api+json", Encoding.UTF8.GetBytes(Handle(text, e.User.Identity.Name, null)));
        }

        /// <summary>
        /// The channel list that discovery reads, and the files that objects point at.
        /// </summary>
        private void OnGet(object sender, HttpRequestEventArgs e)
        {
            var path = e.Request.Url.AbsolutePath;
            if (path == "/api/channels")
            {
                var channels = new JObject
                {
                    ["Version"] = 2,
                    ["Channels"] = new JArray(
                        new JObject { ["Name"] = "websocket", ["Uri"] = "/api", ["Weight"] = 10, ["Protocols"] = new JArray(SubProtocol), ["AuthSchemes"] = new JArray("Digest") },
                        new JObject { ["Name"] = "longpolling", ["Uri"] = "/api", ["Weight"] = 5, ["Accept"] = new JArray("application/vnd.welnolin.wp-api+json-rpc"), ["AuthSchemes"] = new JArray("Digest") })
                };
                Write(e.Response, 200, "application/json", Encoding.UTF8.GetBytes(channels.ToString(Formatting.None)));
                return;
            }
            var file = path.StartsWith("/files/") ? Path.Combine(m_Folder, "files", Path.GetFileName(Uri.UnescapeDataString(path))) : null;
            if (file == null || !File.Exists(file))
            {
                Write(e.Response, 404, "text/plain", Encoding.UTF8.GetBytes("not found"));
                return;
            }
            var type = Path.GetExtension(file) == ".wav" ? "audio/wav" : Path.GetExtension(file) == ".png" ? "image/png" : "application/octet-stream";
            e.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + Path.GetFileName(file) + "\"");
            Write(e.Response, 200, type, File.ReadAllBytes(file));
        }

        private static void Write(WebSocketSharp.Net.HttpListenerResponse response, int status, string type, byte[] data)
        {
            response.StatusCode = status;
            response.ContentType = type;
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
        }

        private sealed class Account
        {
            public string Id, UserName, Password, PIN, SSN;
            public string[] EIDProviders = { };
            public bool Softphone, MustChangePassword;
            public string Status = "Online", Subject, Activity;
            public DateTime? Returns;

            public string Ref => "user|" + Id;
        }

        private sealed class Key
        {
            public long Id;
            public Account User;
            public int Intent;
            public string Opaque;
        }

        /// <summary>
        /// A session: its notification queue (long polling) or socket, its soft-phone line, its
        /// monitors, and the objects it was last sent (by id, in the order they were created).
        /// </summary>
        private sealed class Session
        {
            public string Id;
            public Account User;
            public Socket Socket;
            public bool Ended;
            public string LineName;
            public JToken Features;
            public string CallProfileId;
            public readonly List<string[]> Queue = new List<string[]>();
            public readonly List<MonitorEntry> Monitors = new List<MonitorEntry>();
            public readonly Dictionary<string, JObject> Shown = new Dictionary<string, JObject>();
            public readonly List<string> Order = new List<string>();
        }

        private sealed class Socket : WebSocketBehavior
        {
            private readonly WPServer m_Server;

            public Session Session;

            public Socket(WPServer server)
            {
                m_Server = server;
                Protocol = SubProtocol;
            }

            public void SendText(string text)
            {
                if (State == WebSocketState.Open)
                    Send(text);
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                // The notifications a request causes are sent during it, so they arrive before
                // its reply, as they do over long polling, where the first poll runs before
                // session-start returns.
                Send(m_Server.Handle(e.Data, Context.User.Identity.Name, this));
            }

            protected override void OnClose(CloseEventArgs e)
            {
                lock (m_Server.m_lock)
                {
                    if (Session != null && !Session.Ended)
                    {
                        m_Server.EndSession(Session);
                        m_Server.SyncAll();
                    }
                }
            }
        }
    }
}
