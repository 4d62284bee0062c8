// Stand-in for the server's telephony: the soft-phone line a session registers (sp-start) and the
// calls between the users' lines, a desk phone (a call made through a call monitor), a group's
// queue and outside numbers. A call is a list of legs, which the line, call and group monitors
// show as SPCall with one SPCallParty per leg; the call requests (make, answer, hold, DTMF,
// transfer, pick, recording, identity check, hang up) change the legs, and each user's side of a
// call that ends is written as a call-history object. Also the group mode and the line's call
// profile.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace WPServer
{
    public sealed partial class WPServer
    {
        private const string CallAcl = "{MakeCall,BlindTransfer,HoldCall,UnholdCall,Transfer,PickCall,AcceptCall,AnswerCall,DisconnectCall,SendDtmf,StartRecording,StopRecording,SuspendRecording,ResumeRecording,VerifyEID}";

        private readonly List<Call> m_Calls = new List<Call>();

        private JObject DispatchCall(string method, JObject p, Session session)
        {
            if (method == "sp-start")
            {
                session.LineName = (string)p["Lines"]?[0]?["Name"] ?? "default";
                session.Features = p["Features"];
                return new JObject();
            }
            if (method == "sp-make-call")
                return MakeCall(p, session);
            if (method == "object-modify")
                return Modify(p, session);
            if (method == "t-group-set-mode")
                return SetGroupMode(p, session);
            if (method == "sp-transfer")
                return Transfer(Target(session, p["SourceTarget"]), Target(session, p["DestinationTarget"]), session);
            if (method == "sp-pick-call")
                return Pick(Shown(session, p["Target"], null), session);
            var target = Target(session, p["Target"]);
            // A call request on no call is refused; any other method is unknown (-32601).
            if (target.Call == null)
                return method.StartsWith("sp-") || method == "sec-eid-verify" ? Error(404, "ObjectNotFound", "no call " + p["Target"]) : null;
            var own = target.Call.Legs.FirstOrDefault(l => l.User == session.User && l.State != "Disconnected");
            // A request on a call works on the session user's leg, one on a party on that party.
            var leg = target.Leg ?? own;
            switch (method)
            {
            case "sp-answer":
            case "sp-accept":
                // The session user's ringing leg of the call answers, also when the request names
                // the caller's party (the callee's call window answers on it); else the party.
                leg = target.Call.Legs.FirstOrDefault(l => l.User == session.User && l.State == "Ringing") ?? target.Leg;
                if (leg?.State != "Ringing")
                    return Error(409, "CommandFailed", "not ringing");
                Answer(target.Call, leg);
                return new JObject();
            case "sp-disconnect":
                // A call that is hung up loses the session user's legs, or all (a queued call).
                foreach (var l in target.Leg != null ? new[] { target.Leg } : target.Call.Legs.Where(l => own == null || l.User == session.User).ToArray())
                    Disconnect(target.Call, l, p["Cause"]);
                return new JObject();
            case "sp-hold":
                // Intent 1 holds, 2 retrieves, others toggle.
                var intent = (int?)p["Intent"] ?? 0;
                if (leg == null || (leg.State != "Connected" && leg.State != "Held"))
                    return Error(409, "CommandFailed", "not connected");
                leg.State = intent == 1 || intent == 3 ? "Held" : intent == 2 ? "Connected" : leg.State == "Held" ? "Connected" : "Held";
                return new JObject();
            case "sp-send-dtmf":
                return SendDtmf(target.Call, own ?? leg, (string)p["DigitString"]);
            case "sp-start-recording":
            case "sp-stop-recording":
            case "sp-suspend-recording":
            case "sp-resume-recording":
                if (leg == null || leg.State == "Disconnected")
                    return Error(409, "CommandFailed", "no party");
                leg.Recording = method == "sp-stop-recording" ? "Stopped" : method == "sp-suspend-recording" ? "Suspended" : "Active";
                return new JObject();
            case "sec-eid-verify":
                // The identity holds when the personal number is that of the user on the leg.
                if (leg?.User == null || leg.User.SSN != (string)p["SSN"])
                    return Error(403, "Forbidden", "identity not verified");
                leg.Eid = new JObject { ["Provider"] = p["Provider"], ["SSN"] = p["SSN"], ["Reference"] = "eid" + ++m_counter, ["Name"] = leg.Name };
                return new JObject { ["Reference"] = leg.Eid["Reference"] };
            default:
                return null;
            }
        }

        /// <summary>
        /// A call from the session's soft-phone line (or, through a call monitor, from the
        /// monitored user's desk phone), or, with a party as target, a blind transfer of that
        /// party's call to the destination.
        /// </summary>
        private JObject MakeCall(JObject p, Session session)
        {
            var view = Shown(session, p["Target"], null);
            var destination = Address((string)p["DestinationUri"]);
            if ((string)view?["ObjectType"] == "SPCallParty")
            {
                var target = Target(session, p["Target"]);
                var mine = target.Call?.Legs.Where(l => l.User == session.User && l.State != "Disconnected").ToList();
                if (mine == null || mine.Count == 0)
                    return Error(409, "CommandFailed", "not in the call");
                foreach (var leg in mine)
                    Disconnect(target.Call, leg, "Transfer");
                foreach (var leg in target.Call.Legs.Where(l => l.State == "Held"))
                    leg.State = "Connected";
                Dial(target.Call, destination, (string)p["DisplayName"], session.User.Ref);
                return new JObject();
            }
            var monitored = (string)view?["ObjectType"] == "MCallMonitor" ? AccountOf((string)view["User"]) : null;
            if (monitored == null && session.LineName == null)
                return Error(412, "PreconditionFailed", "no soft-phone line");
            var user = monitored ?? session.User;
            var call = new Call { Id = "c" + ++m_counter, Started = DateTime.UtcNow };
            call.Legs.Add(new Leg
            {
                Id = "k" + ++m_counter,
                User = user,
                Line = monitored == null ? session : null,
                Device = monitored == null ? "LanbeNo" : "EndPoint",
                Address = (string)p["CallerUri"] != null ? Address((string)p["CallerUri"]) : Number(user),
                Name = (string)p["CallerDisplayName"] ?? Value(Find(null, "user", user.Id), "cn"),
                Direction = "Inbound",
                State = "Proceeding"
            });
            m_Calls.Add(call);
            Dial(call, destination, (string)p["DisplayName"], session.User.Ref);
            return new JObject();
        }

        /// <summary>
        /// Adds the destination's leg: a user's soft-phone line rings (a user without one does not
        /// answer), a group's number queues the call, any other number answers as an outside line.
        /// </summary>
        private void Dial(Call call, string destination, string displayName, string pov)
        {
            var user = m_Accounts.FirstOrDefault(a => a.Id == destination || Number(a) == destination);
            var group = m_Groups.FirstOrDefault(g => Value(Find(null, "telephony-group", g.Id), "ipPhone") == destination);
            if (group != null)
            {
                call.Group = group.Id;
                call.Queued = true;
                return;
            }
            var line = user == null ? null : LineOf(user);
            var leg = new Leg
            {
                Id = "k" + ++m_counter,
                User = user,
                Line = line,
                Device = user == null ? "Undefined" : "LanbeNo",
                Address = destination,
                Name = user != null ? Value(Find(null, "user", user.Id), "cn") : displayName ?? Value(FindByUri("tel:" + destination, pov), "cn"),
                Direction = "Outbound",
                State = user == null ? "Connected" : line != null ? "Ringing" : "Disconnected",
                Cause = user != null && line == null ? "NetworkUnreachable" : null
            };
            call.Legs.Add(leg);
            if (user == null)
                Answer(call, leg);
            else if (line == null)
                History(call, leg);
        }

        /// <summary>
        /// The leg answers; the legs waiting for it connect.
        /// </summary>
        private static void Answer(Call call, Leg leg)
        {
            leg.State = "Connected";
            leg.Answered = DateTime.UtcNow;
            foreach (var other in call.Legs.Where(l => l.State == "Proceeding"))
            {
                other.State = "Connected";
                other.Answered = leg.Answered;
            }
        }

        /// <summary>
        /// The leg leaves its call; its user's side of the call goes into their call history.
        /// </summary>
        private void Disconnect(Call call, Leg leg, JToken cause)
        {
            if (leg.State == "Disconnected")
                return;
            leg.State = "Disconnected";
            leg.Cause = cause;
            History(call, leg);
        }

        /// <summary>
        /// Writes a user's side of a call (and, for the caller's leg of a group call, the group's).
        /// </summary>
        private void History(Call call, Leg leg)
        {
            var other = call.Legs.FirstOrDefault(l => l != leg && l.Direction != leg.Direction) ?? call.Legs.FirstOrDefault(l => l != leg);
            // A caller left waiting in a group's queue was connected to the group.
            var group = Find(null, "telephony-group", call.Group);
            var owners = new List<string>();
            if (leg.User != null)
                owners.Add(leg.User.Ref);
            if (call.Group != null && leg.Direction == "Inbound")
                owners.Add("telephony-group|" + call.Group);
            foreach (var owner in owners)
            {
                // The group's side is the caller's call into it, answered by whoever took it.
                var user = owner == leg.User?.Ref;
                var party = user ? other : leg;
                var answered = user ? leg.Answered : call.Legs.Where(l => l.Direction == "Outbound").Select(l => l.Answered).Max();
                var item = new Item { Owner = owner, A = new JObject { ["__class"] = new JArray("String", "call-history"), ["__id"] = new JArray("String", "h" + ++m_counter), ["__acl"] = new JArray("String", "d") } };
                Set(item, "callType", "Enum", user && leg.Direction == "Inbound" ? "OutboundCall" : answered != null ? "InboundCall" : "Missed");
                Set(item, "otherParty", "String", party?.Address ?? Value(group, "ipPhone"));
                Set(item, "cn", "String", party?.Name ?? Value(group, "cn"));
                if (party?.User != null)
                    Set(item, "dataObjectReference", "DataObjectReference", party.User.Ref);
                Set(item, "dateCreatedUtc", "DateTimeUtc", call.Started.ToString("o"));
                Set(item, "durationSeconds", "Int32", answered == null ? "0" : ((int)(DateTime.UtcNow - answered.Value).TotalSeconds).ToString());
                m_Items.Add(item);
                NotifyDataObject("data-object-created", item);
            }
        }

        private JObject SendDtmf(Call call, Leg from, string digits)
        {
            if (from == null || string.IsNullOrEmpty(digits))
                return Error(400, "BadInput", "no digits");
            // The other legs' soft-phones hear the digits.
            foreach (var leg in call.Legs.Where(l => l != from && l.Line != null))
                foreach (var digit in digits)
                    Notify(leg.Line, "sp-dtmf-received", new JObject
                    {
                        ["Digit"] = digit.ToString(),
                        ["Duration"] = 100,
                        ["Volume"] = 0,
                        ["Target"] = new JObject { ["ObjectType"] = "SPCallParty", ["ObjectId"] = leg.Line.Id + "-line." + call.Id + "." + from.Id }
                    });
            return new JObject();
        }

        /// <summary>
        /// Consultative transfer: the session user leaves both calls, and the other parties of the
        /// second call join the first.
        /// </summary>
        private JObject Transfer((Call Call, Leg Leg) source, (Call Call, Leg Leg) destination, Session session)
        {
            if (source.Call == null || destination.Call == null || source.Call == destination.Call)
                return Error(400, "BadInput", "two calls are needed");
            var mine = source.Call.Legs.Concat(destination.Call.Legs).Where(l => l.User == session.User && l.State != "Disconnected").ToList();
            if (mine.Count < 2)
                return Error(409, "CommandFailed", "not in both calls");
            foreach (var leg in mine)
                Disconnect(source.Call.Legs.Contains(leg) ? source.Call : destination.Call, leg, "Transfer");
            foreach (var leg in destination.Call.Legs.Where(l => l.State != "Disconnected").ToList())
            {
                destination.Call.Legs.Remove(leg);
                source.Call.Legs.Add(leg);
            }
            foreach (var leg in source.Call.Legs.Where(l => l.State == "Held"))
                leg.State = "Connected";
            return new JObject();
        }

        /// <summary>
        /// The session's soft-phone takes a call waiting in a group's queue, or ringing at another
        /// user (a party, or the ringing call of a monitored line).
        /// </summary>
        private JObject Pick(JObject view, Session session)
        {
            var user = (string)view?["ObjectType"] == "MLineMonitor" ? AccountOf((string)view["User"]) : null;
            var call = m_Calls.FirstOrDefault(c => user == null ? c.Id == (string)view?["Call"] : c.Legs.Any(l => l.User == user && l.State == "Ringing"));
            var ringing = call?.Legs.FirstOrDefault(l => (user == null ? l.Id == (string)view["Leg"] : l.User == user) && l.State == "Ringing");
            if (call == null || (!call.Queued && ringing == null) || session.LineName == null)
                return Error(409, "CommandFailed", "nothing to pick");
            if (ringing != null)
                Disconnect(call, ringing, "Rerouted");
            call.Queued = false;
            var leg = new Leg { Id = "k" + ++m_counter, User = session.User, Line = session, Device = "LanbeNo", Address = Number(session.User), Name = Value(Find(null, "user", session.User.Id), "cn"), Direction = "Outbound" };
            call.Legs.Add(leg);
            Answer(call, leg);
            return new JObject();
        }

        private JObject Modify(JObject p, Session session)
        {
            var data = (JObject)p["Data"];
            if ((string)p["ObjectId"] == session.Id + "-line" && data?["ActiveCallProfileId"] != null)
            {
                var id = (string)data["ActiveCallProfileId"];
                if (Find(session.User.Ref, "call-profile", id) == null)
                    return Error(404, "ObjectNotFound", "no call profile " + id);
                session.CallProfileId = id;
                return new JObject();
            }
            if ((string)p["ObjectId"] == session.Id + "-sp" && data?["Features"] != null)
            {
                session.Features = data["Features"];
                return new JObject();
            }
            return Error(400, "BadInput", "cannot modify " + p["ObjectType"] + " " + p["ObjectId"]);
        }

        private JObject SetGroupMode(JObject p, Session session)
        {
            var view = Shown(session, p["Target"], null);
            var group = m_Groups.FirstOrDefault(g => g.Id == (string)view?["Group"]);
            var mode = Find(null, "telephony-group-mode", (string)p["ModeId"]);
            if (group == null || mode == null || !mode.A["groups"].Skip(1).Any(g => (string)g == Value(Find(null, "telephony-group", group.Id), "ipPhone")))
                return Error(404, "ObjectNotFound", "no mode " + p["ModeId"] + " of " + p["Target"]);
            group.Mode = mode.Id;
            return new JObject();
        }

        private static string Address(string uri)
        {
            return uri.Substring(uri.IndexOf(':') + 1).Split('@')[0];
        }

        /// <summary>
        /// A closed session's soft-phone line leaves its calls.
        /// </summary>
        private void LineGone(Session session)
        {
            foreach (var call in m_Calls)
                foreach (var leg in call.Legs.Where(l => l.Line == session))
                    Disconnect(call, leg, "Normal");
        }

        /// <summary>
        /// Ends the calls that are down to one leg, unless it waits in a queue.
        /// </summary>
        private void EndLoneCalls()
        {
            foreach (var call in m_Calls.Where(c => !c.Queued || c.Legs.All(l => l.State == "Disconnected")))
                if (call.Legs.Count(l => l.State != "Disconnected") < 2)
                    foreach (var leg in call.Legs)
                        Disconnect(call, leg, "Normal");
        }

        /// <summary>
        /// Removes the legs that were sent as disconnected, and the calls left without legs.
        /// </summary>
        private bool Purge()
        {
            var removed = m_Calls.Sum(c => c.Legs.RemoveAll(l => l.State == "Disconnected"));
            m_Calls.RemoveAll(c => c.Legs.Count == 0);
            return removed > 0;
        }

        /// <summary>
        /// The call (and leg) of a call or party object the session was sent.
        /// </summary>
        private (Call Call, Leg Leg) Target(Session session, JToken target)
        {
            var view = Shown(session, target, null);
            var call = m_Calls.FirstOrDefault(c => c.Id == (string)view?["Call"]);
            return (call, call?.Legs.FirstOrDefault(l => l.Id == (string)view["Leg"]));
        }

        /// <summary>
        /// The call as seen from one of its legs (or from a group's queue, for none): an SPCall
        /// under the line or monitor, with a party per leg, the leg's own one Local.
        /// </summary>
        private static void AddCall(List<JObject> list, JObject parent, Call call, Leg own)
        {
            var view = View(list, "SPCall", parent["ObjectId"] + "." + call.Id, parent, new JObject
            {
                ["InitialDirection"] = own?.Direction == "Inbound" ? "Outbound" : "Inbound",
                ["ACL"] = CallAcl
            });
            view["Call"] = call.Id;
            foreach (var leg in call.Legs)
            {
                var party = View(list, "SPCallParty", view["ObjectId"] + "." + leg.Id, view, new JObject
                {
                    ["Address"] = leg.Address,
                    ["DisplayName"] = leg.Name,
                    ["Origin"] = leg == own ? "Local" : "Remote",
                    ["Direction"] = leg.Direction,
                    // While the leg the call is seen from rings, the other parties wait for it to
                    // answer: they show as ringing, so the callee's call window takes one and
                    // answers on it; the caller's own side stays Proceeding (ringback).
                    ["State"] = own?.State == "Ringing" && leg != own && leg.State != "Disconnected" ? "Ringing" : leg.State,
                    ["DisconnectCause"] = leg.Cause ?? "Normal",
                    ["RecordingState"] = leg.Recording,
                    ["DeviceClass"] = leg.Device,
                    ["DataObject"] = leg.User?.Ref,
                    ["EIDProviders"] = leg.User != null && leg != own ? new JArray(leg.User.EIDProviders) : new JArray(),
                    ["EIDIdentity"] = leg.Eid,
                    ["ACL"] = CallAcl
                });
                party["Call"] = call.Id;
                party["Leg"] = leg.Id;
            }
        }

        /// <summary>
        /// A call: its legs, the group it came in through (and whether it still waits in the
        /// group's queue).
        /// </summary>
        private sealed class Call
        {
            public string Id;
            public DateTime Started;
            public string Group;
            public bool Queued;
            public readonly List<Leg> Legs = new List<Leg>();
        }

        /// <summary>
        /// A leg of a call: a user on a soft-phone line or desk phone, or an outside number. Its
        /// direction is seen from the server: the caller's leg comes in, the callee's goes out.
        /// </summary>
        private sealed class Leg
        {
            public string Id;
            public Account User;
            public Session Line;
            public string Device, Address, Name, Direction, State;
            public JToken Cause;
            public string Recording = "None";
            public DateTime? Answered;
            public JObject Eid;
        }
    }
}
