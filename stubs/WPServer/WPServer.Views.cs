// Stand-in for the server's objects as each session sees them (WPSession, soft-phone line, monitors
// with presence, calls, lines, group memberships and data-object monitors). After every request the
// objects each session should see are built from the server's state and compared with what it was
// sent, and the differences go out as object-created / object-changed / object-removed. Also the
// monitor requests, presence clear and group log on / off.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace WPServer
{
    public sealed partial class WPServer
    {
        private static readonly string[] ms_DefaultFilters = { "presence", "call", "line", "telephony-group" };

        private JObject StartMonitor(JObject p, Session session)
        {
            var users = Users(p["Targets"], out var error);
            if (users == null)
                return error;
            var filters = p["Filters"] is JArray array && array.Count > 0
                ? array.Select(f => (string)f["Name"] == "dataobject" ? "dataobject:" + f["Options"]?["class"] : (string)f["Name"]).ToList()
                : ms_DefaultFilters.ToList();
            var monitor = new MonitorEntry { Id = "m" + ++m_counter, Users = users, Filters = filters };
            session.Monitors.Add(monitor);
            return new JObject { ["MonitorId"] = monitor.Id };
        }

        private JObject ChangeMonitorTargets(JObject p, Session session, bool add)
        {
            var monitor = session.Monitors.FirstOrDefault(m => m.Id == (string)p["MonitorId"]);
            if (monitor == null)
                return Error(404, "ObjectNotFound", "no monitor " + p["MonitorId"]);
            var users = Users(p["Targets"] as JArray ?? new JArray(p["Target"]), out var error);
            if (users == null)
                return error;
            monitor.Users.RemoveAll(users.Contains);
            if (add)
                monitor.Users.AddRange(users);
            return new JObject();
        }

        /// <summary>
        /// The users that monitor targets name, by id or number (user:u1, tel:+4611201, tel:u1).
        /// </summary>
        private List<Account> Users(JToken targets, out JObject error)
        {
            var users = new List<Account>();
            error = null;
            foreach (var target in targets ?? new JArray())
            {
                var value = ((string)target).Substring(((string)target).IndexOf(':') + 1).Split('@')[0];
                var user = m_Accounts.FirstOrDefault(a => a.Id == value || Number(a) == value);
                if (user == null)
                {
                    error = Error(404, "ObjectNotFound", "unknown monitor target " + target);
                    return null;
                }
                users.Add(user);
            }
            return users;
        }

        private string Number(Account account)
        {
            return Value(Find(null, "user", account.Id), "ipPhone");
        }

        private JObject ClearPresence(JObject p, Session session)
        {
            var view = Shown(session, p["Target"], "MPresenceMonitor");
            if (view == null)
                return Error(404, "ObjectNotFound", "no presence monitor " + p["Target"]);
            var user = AccountOf((string)view["User"]);
            user.Status = "Online";
            user.Subject = null;
            user.Activity = null;
            user.Returns = null;
            return new JObject();
        }

        /// <summary>
        /// Logs the user of a group monitor on to or off from all their groups, a membership's user
        /// from its group, or a group member from the group.
        /// </summary>
        private JObject LogOnGroups(JObject p, Session session, bool on)
        {
            var view = Shown(session, p["Target"], null);
            var type = (string)view?["ObjectType"];
            if (type != "MTGroupMonitor" && type != "TGroupMembership" && type != "TGroupMember")
                return Error(404, "ObjectNotFound", "no group " + p["Target"]);
            var user = ((string)view["User"]).Split('|')[1];
            foreach (var group in m_Groups.Where(g => g.Members.Contains(user) && (view["Group"] == null || g.Id == (string)view["Group"])))
            {
                if (on)
                    group.LoggedOn.Add(user);
                else
                    group.LoggedOn.Remove(user);
            }
            return new JObject();
        }

        /// <summary>
        /// The object a request targets, among those the session was sent.
        /// </summary>
        private static JObject Shown(Session session, JToken target, string type)
        {
            var id = (string)(target as JObject)?["ObjectId"];
            return id != null && session.Shown.TryGetValue(id, out var view) && (type == null || (string)view["ObjectType"] == type) ? view : null;
        }

        private Session LineOf(Account account)
        {
            return m_Sessions.FirstOrDefault(s => s.User == account && s.LineName != null);
        }

        /// <summary>
        /// Ends the calls left with one party and sends every session what changed in what it
        /// sees; legs that were sent as disconnected then leave their calls, and the sessions are
        /// told once more.
        /// </summary>
        private void SyncAll()
        {
            EndLoneCalls();
            foreach (var session in m_Sessions.ToList())
                Sync(session);
            if (Purge())
                foreach (var session in m_Sessions.ToList())
                    Sync(session);
        }

        private void Sync(Session session)
        {
            var desired = new List<JObject>();
            Build(session, desired);
            foreach (var view in desired)
            {
                var id = (string)view["ObjectId"];
                if (!session.Shown.TryGetValue(id, out var old))
                {
                    var created = new JObject { ["ObjectType"] = view["ObjectType"], ["ObjectId"] = id, ["CreatedUTC"] = DateTime.UtcNow, ["Data"] = view["Data"] };
                    if (view["Parent"] != null)
                        created["Parent"] = view["Parent"];
                    Notify(session, "object-created", new JObject { ["Object"] = created });
                    session.Order.Add(id);
                }
                else
                {
                    var changed = new JObject();
                    foreach (var d in (JObject)view["Data"])
                        if (!JToken.DeepEquals(old["Data"][d.Key], d.Value))
                            changed[d.Key] = d.Value;
                    if (changed.Count > 0)
                        Notify(session, "object-changed", new JObject { ["Object"] = new JObject { ["ObjectType"] = view["ObjectType"], ["ObjectId"] = id, ["Data"] = changed } });
                }
                session.Shown[id] = view;
            }
            var ids = new HashSet<string>(desired.Select(v => (string)v["ObjectId"]));
            foreach (var id in session.Order.Where(i => !ids.Contains(i)).Reverse().ToList())
            {
                Notify(session, "object-removed", new JObject { ["ObjectType"] = session.Shown[id]["ObjectType"], ["ObjectId"] = id });
                session.Shown.Remove(id);
                session.Order.Remove(id);
            }
        }

        /// <summary>
        /// What the session sees, parents before their children: its session object, its
        /// soft-phone line with its calls, and its monitors.
        /// </summary>
        private void Build(Session session, List<JObject> list)
        {
            View(list, "WPSession", session.Id, null, new JObject { ["SessionModeName"] = "Default" });
            if (session.LineName != null)
            {
                var softphone = View(list, "SPComponent", session.Id + "-sp", null, new JObject { ["Features"] = session.Features, ["AvailableFeatures"] = session.Features });
                var line = View(list, "SPLine", session.Id + "-line", softphone, new JObject
                {
                    ["Name"] = session.LineName,
                    ["State"] = "Online",
                    ["ActiveCallProfileId"] = session.CallProfileId,
                    ["ACL"] = "{MakeCall,BlindTransfer,Module_CallProfile_View}"
                });
                View(list, "SPRtpLine", session.Id + "-rtp", line, new JObject { ["PayloadType"] = 8, ["SSRC"] = 4660 });
                foreach (var call in m_Calls)
                    foreach (var leg in call.Legs.Where(l => l.Line == session))
                        AddCall(list, line, call, leg);
            }
            foreach (var monitor in session.Monitors)
            {
                var mmonitor = View(list, "MMonitor", monitor.Id, null, new JObject { ["State"] = "Online" });
                foreach (var user in monitor.Users)
                {
                    var master = View(list, "MMasterMonitor", monitor.Id + "-" + user.Id, mmonitor, new JObject
                    {
                        ["DisplayName"] = Value(Find(null, "user", user.Id), "cn"),
                        ["Extension"] = Number(user),
                        ["LoggedOn"] = m_Groups.Any(g => g.LoggedOn.Contains(user.Id)),
                        ["TargetDataObject"] = user.Ref
                    });
                    master["User"] = user.Ref;
                    foreach (var filter in monitor.Filters)
                        AddMonitor(list, master, user, filter);
                }
            }
        }

        private void AddMonitor(List<JObject> list, JObject master, Account user, string filter)
        {
            var id = (string)master["ObjectId"];
            var legs = m_Calls.SelectMany(c => c.Legs).Where(l => l.User == user && l.State != "Disconnected").ToList();
            switch (filter)
            {
            case "presence":
                View(list, "MPresenceMonitor", id + "-presence", master, new JObject
                {
                    ["State"] = "Online",
                    ["Status"] = user.Status,
                    ["Title"] = user.Subject,
                    ["StatusTitle"] = user.Activity,
                    ["UserTitle"] = user.Subject,
                    ["Time"] = user.Returns?.ToString("o")
                })["User"] = user.Ref;
                break;
            case "call":
                var calls = View(list, "MCallMonitor", id + "-calls", master, new JObject { ["State"] = "Online", ["ACL"] = "{MakeCall,CreateCallProfile}" });
                calls["User"] = user.Ref;
                foreach (var call in m_Calls)
                {
                    var leg = call.Legs.FirstOrDefault(l => l.User == user);
                    if (leg != null)
                        AddCall(list, calls, call, leg);
                }
                break;
            case "line":
                // A line monitor shows the user's soft-phone line while it is registered.
                if (LineOf(user) != null)
                    View(list, "MLineMonitor", id + "-line", master, new JObject
                    {
                        ["State"] = "Online",
                        ["AggregateLineState"] = legs.Any(l => l.State != "Ringing") ? "Busy" : legs.Count > 0 ? "Ringing" : "Online",
                        ["CallCount"] = legs.Count,
                        ["ACL"] = "{MakeCall,PickCall}"
                    })["User"] = user.Ref;
                break;
            case "telephony-group":
                var groups = View(list, "MTGroupMonitor", id + "-groups", master, new JObject { ["State"] = "Online", ["ACL"] = "{Logon,Logoff}" });
                groups["User"] = user.Ref;
                var ss = View(list, "MTGroupSSMonitor", id + "-groups-ss", groups, new JObject { ["State"] = "Online" });
                foreach (var group in m_Groups.Where(g => g.Members.Contains(user.Id)))
                    AddMembership(list, ss, user, group);
                break;
            default:
                if (filter.StartsWith("dataobject:"))
                {
                    var cls = filter.Substring("dataobject:".Length);
                    var monitor = View(list, "MDataObjectMonitor", id + "-do-" + cls, master, new JObject { ["ObjectClass"] = cls, ["State"] = "Online" });
                    monitor["Class"] = cls;
                    monitor["Owner"] = user.Ref;
                }
                break;
            }
        }

        private void AddMembership(List<JObject> list, JObject parent, Account user, GroupEntry group)
        {
            var item = Find(null, "telephony-group", group.Id);
            var mode = Find(null, "telephony-group-mode", group.Mode);
            var membership = View(list, "TGroupMembership", parent["ObjectId"] + "-" + group.Id, parent, new JObject
            {
                ["Address"] = Value(item, "ipPhone"),
                ["DisplayName"] = Value(item, "cn"),
                ["GroupId"] = group.Id,
                ["GroupType"] = "HuntGroup",
                ["LoggedOn"] = group.LoggedOn.Contains(user.Id),
                ["ACL"] = "{Logon,Logoff,SetMode}"
            });
            membership["User"] = user.Ref;
            membership["Group"] = group.Id;
            View(list, "TGroupStatus", membership["ObjectId"] + "-status", membership, new JObject
            {
                ["ModeId"] = group.Mode,
                ["Title"] = Value(mode, "cn"),
                ["Availability"] = Value(mode, "presence"),
                ["Source"] = "User"
            });
            foreach (var member in group.Members.Select(m => m_Accounts.First(a => a.Id == m)))
            {
                var view = View(list, "TGroupMember", membership["ObjectId"] + "-" + member.Id, membership, new JObject
                {
                    ["Address"] = Number(member),
                    ["LoggedOn"] = group.LoggedOn.Contains(member.Id),
                    ["DataObjectReference"] = member.Ref
                });
                view["User"] = member.Ref;
                view["Group"] = group.Id;
            }
            foreach (var call in m_Calls.Where(c => c.Queued && c.Group == group.Id))
                AddCall(list, membership, call, null);
        }

        private static JObject View(List<JObject> list, string type, string id, JObject parent, JObject data)
        {
            var view = new JObject { ["ObjectType"] = type, ["ObjectId"] = id, ["Data"] = data };
            if (parent != null)
                view["Parent"] = new JObject { ["ObjectType"] = parent["ObjectType"], ["ObjectId"] = parent["ObjectId"] };
            list.Add(view);
            return view;
        }

        /// <summary>
        /// A monitor of a session: its users and the monitors it shows of each (presence, call,
        /// line, telephony-group, dataobject:&lt;class&gt;).
        /// </summary>
        private sealed class MonitorEntry
        {
            public string Id;
            public List<Account> Users;
            public List<string> Filters;
        }
    }
}
