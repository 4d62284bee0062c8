// Stand-in for the telephony/presence server that the client library (Welnolin.LanbeNo) talks to:
// JSON-RPC 2.0 over WebSocket (sub-protocol vnd.welnolin.wp-api+json-rpc) or HTTP long polling on
// http://127.0.0.1:<port>/api. It answers the requests the client's jobs send from the input it
// gets, keeps the objects it created and the presence it was told, and sends the object-created /
// object-changed notifications the client waits for. Any other method answers error -32601.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace WPServer
{
    public sealed class WPServer : IDisposable
    {
        private const string SubProtocol = "vnd.welnolin.wp-api+json-rpc";

        private readonly HttpServer m_Http;
        private readonly object m_lock = new object();
        private readonly object m_state = new object();
        private List<string[]> m_Pending;
        private readonly List<string[]> m_Queue = new List<string[]>();
        private readonly Dictionary<string, JObject> m_Objects = new Dictionary<string, JObject>();
        private readonly Dictionary<string, JObject> m_DataObjects = new Dictionary<string, JObject>();
        private readonly Dictionary<string, string> m_Presence = new Dictionary<string, string>();
        private readonly JArray m_Directory;
        private readonly RSACryptoServiceProvider m_Rsa = new RSACryptoServiceProvider(2048);
        private bool m_stopped;
        private int m_counter;

        /// <summary>
        /// The user's password; a password change must name it as the old one.
        /// </summary>
        public string Password = "secret";

        /// <summary>
        /// Enables the soft-phone module in the sessions it starts (the client then opens its RTP sockets).
        /// </summary>
        public bool Softphone;

        /// <summary>
        /// Refuses session-start with ChangeUserPassword until a new password is applied.
        /// </summary>
        public bool MustChangePassword;

        public int Port { get; }

        public Uri HttpUri => new Uri("http://127.0.0.1:" + Port + "/api");

        public Uri WebSocketUri => new Uri("ws://127.0.0.1:" + Port + "/api");

        public WPServer()
        {
            using (var stream = typeof(WPServer).Assembly.GetManifestResourceStream("directory.json"))
            using (var reader = new StreamReader(stream))
                m_Directory = JArray.Parse(reader.ReadToEnd());

            foreach (var entry in m_Directory)
            {
                m_Presence[(string)entry["ObjectId"]] = "Online";
                AddDataObject((string)entry["ObjectClass"], (string)entry["ObjectId"], new JObject { ["cn"] = new JArray("String", entry["CommonName"]), ["ipPhone"] = new JArray("PhoneNumber", entry["PrimaryPhoneNumber"]) });
            }
            AddDataObject("activity-button", "b1", new JObject { ["fnActivate"] = new JArray("Function", ""), ["status"] = new JArray("String", "Away"), ["subject"] = new JArray("String", "Lunch") });

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            m_Http = new HttpServer(IPAddress.Loopback, Port);
            m_Http.Log.Output = (data, file) => { };
            // Every request logs on with HTTP Digest (the client sends no Basic): a wrong password is
            // refused with 401.
            m_Http.AuthenticationSchemes = WebSocketSharp.Net.AuthenticationSchemes.Digest;
            m_Http.Realm = "api";
            m_Http.UserCredentialsFinder = identity => new WebSocketSharp.Net.NetworkCredential(identity.Name, Password);
            m_Http.OnGet += (s, e) => Write(e.Response, 200, "{}");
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
            m_Http.Stop();
            m_Rsa.Dispose();
        }

        /// <summary>
        /// Answers one JSON-RPC message, and returns the notifications it causes as [method, params].
        /// </summary>
        private string Handle(string text, out List<string[]> notifications)
        {
            var request = JObject.Parse(text);
            var method = (string)request["method"];
            var p = request["params"] as JObject ?? new JObject();
            JObject result;
            notifications = new List<string[]>();
            try
            {
                if (method == "poll-notifications")
                    result = Poll((int?)p["TimeoutSeconds"] ?? 20);
                else
                    lock (m_state)
                    {
                        m_Pending = notifications;
                        result = Dispatch(method, p);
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

        private JObject Dispatch(string method, JObject p)
        {
            switch (method)
            {
            case "ping":
                return new JObject { ["Utc"] = DateTime.UtcNow };
            case "session-start":
                if (MustChangePassword)
                    return Error(403, "ChangeUserPassword", "password expired");
                Create("WPSession", "s1", null, new JObject { ["SessionModeName"] = "Default" });
                var modules = new JArray("Core", "WPSession", "MModule", "security");
                if (Softphone)
                    modules.Add("SPModule");
                return new JObject
                {
                    ["SessionId"] = "s1",
                    ["EnabledModules"] = modules,
                    ["IdentityDataObject"] = m_DataObjects["user|u1"]
                };
            case "data-search":
                return Search(p);
            case "data-object-query":
                return new JObject { ["Result"] = new JArray(p["Queries"].Select(q => new JObject
                {
                    ["ObjectClass"] = q["ObjectClass"],
                    ["Objects"] = new JArray(m_DataObjects.Values.Where(o => (string)o["__class"][1] == (string)q["ObjectClass"] && (q["ObjectId"].Type == JTokenType.Null || (string)o["__id"][1] == (string)q["ObjectId"])))
                })) };
            case "data-object-create":
                AddDataObject((string)p["ObjectClass"], (string)p["ObjectId"] ?? "n" + (++m_counter), (JObject)p["Attributes"]);
                return new JObject();
            case "data-object-invoke":
                return Invoke(p);
            case "monitor-start":
                return StartMonitor(p);
            case "presence-clear":
                SetPresence(UserOf((string)p["Target"]["ObjectId"]), "Online");
                return new JObject();
            case "sp-start":
                Create("SPComponent", "sp1", null, new JObject { ["Features"] = new JArray(p["Features"]) });
                Create("SPLine", "l1", "sp1", new JObject { ["Name"] = (string)p["Lines"]?[0]?["Name"], ["State"] = "Online" });
                Create("SPRtpLine", "r1", "l1", new JObject { ["PayloadType"] = 8, ["SSRC"] = 4660 });
                return new JObject();
            case "sp-make-call":
                var call = "c" + (++m_counter);
                Create("SPCall", call, "l1", new JObject());
                Create("SPCallParty", call + "-p", call, new JObject { ["Address"] = (string)p["DestinationUri"], ["Origin"] = "Local", ["Direction"] = "Outbound", ["State"] = "Connected" });
                return new JObject();
            case "sp-disconnect":
                Change((string)p["Target"]["ObjectId"], new JObject { ["State"] = "Disconnected" });
                return new JObject();
            case "t-group-logon":
            case "t-group-logoff":
                var master = (string)m_Objects[(string)p["Target"]["ObjectId"]]["Parent"]["ObjectId"];
                Change(master, new JObject { ["LoggedOn"] = method == "t-group-logon" });
                return new JObject();
            case "sec-key":
                return new JObject { ["Algorithm"] = "RSA", ["CspBlob"] = Hex(m_Rsa.ExportCspBlob(false)), ["KeyId"] = 1, ["Opaque"] = "o1", ["RequireToken"] = true, ["ExpiresUtc"] = DateTime.UtcNow.AddMinutes(5) };
            case "sec-secret-apply":
                if (Decrypt((string)p["Token"]) != Password + p["Opaque"])
                    return Error(403, "AUTH_FAILURE", "wrong password");
                var secret = Decrypt((string)p["Content"]);
                Password = secret.Substring(0, secret.Length - ((string)p["Opaque"]).Length);
                MustChangePassword = false;
                return new JObject();
            default:
                return null;
            }
        }

        private JObject Search(JObject p)
        {
            var text = (string)p["Text"];
            var phone = (string)p["PhoneNumber"];
            var entries = m_Directory.Where(e =>
                (!string.IsNullOrEmpty(text) && ((string)e["CommonName"]).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0) ||
                (!string.IsNullOrEmpty(phone) && ((string)e["PrimaryPhoneNumber"]).EndsWith(phone))).ToList();
            if (entries.Count == 0)
                return Error(404, "ObjectNotFound", "no match");
            return new JObject { ["Entries"] = new JArray(entries), ["HasMore"] = false };
        }

        private JObject Invoke(JObject p)
        {
            var obj = m_DataObjects[p["ObjectClass"] + "|" + p["ObjectId"]];
            var name = (string)p["AttributeName"];
            if (obj[name] == null || (string)obj[name][0] != "Function")
                return Error(404, "ObjectNotFound", "no function " + name);
            // An activity button sets the session user's presence to the button's status.
            if (name == "fnActivate")
                SetPresence("u1", (string)obj["status"][1]);
            return new JObject { ["Result"] = new JArray() };
        }

        private JObject StartMonitor(JObject p)
        {
            var monitor = "m" + (++m_counter);
            Create("MMonitor", monitor, null, new JObject { ["State"] = "Online" });
            foreach (var target in p["Targets"])
            {
                var user = UserOf((string)target);
                var entry = m_Directory.First(e => (string)e["ObjectId"] == user);
                Create("MMasterMonitor", monitor + "-" + user, monitor, new JObject { ["DisplayName"] = entry["CommonName"], ["Extension"] = user, ["LoggedOn"] = false });
                Create("MPresenceMonitor", monitor + "-" + user + "-presence", monitor + "-" + user, new JObject { ["Status"] = m_Presence[user] });
                Create("MTGroupMonitor", monitor + "-" + user + "-groups", monitor + "-" + user, new JObject());
            }
            return new JObject { ["MonitorId"] = monitor };
        }

        /// <summary>
        /// A target is a user id, a monitor object id ending in it, or a URI ending in ":id" or "/id".
        /// </summary>
        private string UserOf(string target)
        {
            return m_Presence.Keys.First(u => target == u || target.EndsWith("-" + u + "-presence") || target.EndsWith(":" + u) || target.EndsWith("/" + u));
        }

        private void SetPresence(string user, string status)
        {
            m_Presence[user] = status;
            foreach (var id in m_Objects.Keys.Where(k => k.EndsWith("-" + user + "-presence")).ToList())
                Change(id, new JObject { ["Status"] = status });
        }

        private void AddDataObject(string cls, string id, JObject attributes)
        {
            var obj = new JObject { ["__class"] = new JArray("String", cls), ["__id"] = new JArray("String", id) };
            foreach (var a in attributes ?? new JObject())
                obj[a.Key] = a.Value;
            m_DataObjects[cls + "|" + id] = obj;
        }

        private void Create(string type, string id, string parent, JObject data)
        {
            var obj = new JObject { ["ObjectType"] = type, ["ObjectId"] = id, ["CreatedUTC"] = DateTime.UtcNow, ["Data"] = data };
            if (parent != null)
                obj["Parent"] = new JObject { ["ObjectType"] = (string)m_Objects[parent]["ObjectType"], ["ObjectId"] = parent };
            m_Objects[id] = obj;
            Notify("object-created", new JObject { ["Object"] = obj });
        }

        private void Change(string id, JObject data)
        {
            var obj = m_Objects[id];
            foreach (var d in data)
                obj["Data"][d.Key] = d.Value;
            Notify("object-changed", new JObject { ["Object"] = new JObject { ["ObjectType"] = obj["ObjectType"], ["ObjectId"] = id, ["Data"] = data } });
        }

        private void Notify(string method, JObject p)
        {
            m_Pending.Add(new[] { method, p.ToString(Formatting.None) });
        }

        private JObject Poll(int timeoutSeconds)
        {
            var end = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            lock (m_lock)
            {
                while (m_Queue.Count == 0 && !m_stopped && DateTime.UtcNow < end)
                    Monitor.Wait(m_lock, end - DateTime.UtcNow);
                var list = new JArray(m_Queue.Select(n => new JArray(n[0], n[1])));
                m_Queue.Clear();
                return new JObject { ["FormatToString"] = true, ["Notifications"] = list };
            }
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
            // the connection alive, and closes the connection when the stream is closed, right
            // after a reply that promised keep-alive, so the client's next request on it failed.
            var text = new StreamReader(e.Request.InputStream, Encoding.UTF8).ReadToEnd();
            Write(e.Response, 200, Handle(text, out var notifications));
            // Long polling: the notifications wait for the next poll-notifications.
            lock (m_lock)
            {
                m_Queue.AddRange(notifications);
                Monitor.PulseAll(m_lock);
            }
        }

        private static void Write(WebSocketSharp.Net.HttpListenerResponse response, int status, string text)
        {
            var data = Encoding.UTF8.GetBytes(text);
            response.StatusCode = status;
            response.ContentType = "application/vnd.welnolin.wp-api+json";
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
        }

        private sealed class Socket : WebSocketBehavior
        {
            private readonly WPServer m_Server;

            public Socket(WPServer server)
            {
                m_Server = server;
                Protocol = SubProtocol;
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                // The objects a request creates arrive before its reply, as they do over long
                // polling, where the first poll runs before session-start returns.
                var reply = m_Server.Handle(e.Data, out var notifications);
                foreach (var n in notifications)
                    Send("{\"jsonrpc\":\"2.0\",\"method\":\"" + n[0] + "\",\"params\":" + n[1] + "}");
                Send(reply);
            }
        }
    }
}
