// Stand-in for the server's telephony: the soft-phone line a session registers (sp-start) and the
// calls, each a list of legs (a user on a soft-phone line, or an outside number), which the line and
// call monitors show as SPCall with one SPCallParty per leg.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace WPServer
{
    public sealed partial class WPServer
    {
        private readonly List<Call> m_Calls = new List<Call>();

        private JObject DispatchCall(string method, JObject p, Session session)
        {
            switch (method)
            {
            case "sp-start":
                session.LineName = (string)p["Lines"]?[0]?["Name"] ?? "default";
                session.Features = p["Features"];
                return new JObject();
            case "sp-make-call":
                return MakeCall(p, session);
            case "sp-disconnect":
                var target = Target(session, p["Target"]);
                if (target.Call == null)
                    return Error(404, "ObjectNotFound", "no call " + p["Target"]);
                foreach (var leg in target.Call.Legs)
                    Disconnect(leg, (string)p["Cause"] ?? "Normal");
                return new JObject();
            default:
                return null;
            }
        }

        /// <summary>
        /// A call from the session's soft-phone line to a number, which answers as an outside line.
        /// </summary>
        private JObject MakeCall(JObject p, Session session)
        {
            if (session.LineName == null)
                return Error(412, "PreconditionFailed", "no soft-phone line");
            var address = Address((string)p["DestinationUri"]);
            var call = new Call { Id = "c" + ++m_counter };
            call.Legs.Add(new Leg { Id = "k" + ++m_counter, User = session.User, Line = session, Device = "LanbeNo", Address = Number(session.User), Name = Value(Find(null, "user", session.User.Id), "cn"), Direction = "Inbound", State = "Connected" });
            call.Legs.Add(new Leg { Id = "k" + ++m_counter, Device = "Undefined", Address = address, Name = (string)p["DisplayName"] ?? Value(FindByUri("tel:" + address, session.User.Ref), "cn"), Direction = "Outbound", State = "Connected" });
            m_Calls.Add(call);
            return new JObject();
        }

        private static string Address(string uri)
        {
            return uri.Substring(uri.IndexOf(':') + 1).Split('@')[0];
        }

        private static void Disconnect(Leg leg, string cause)
        {
            if (leg.State == "Disconnected")
                return;
            leg.State = "Disconnected";
            leg.Cause = cause;
        }

        /// <summary>
        /// A closed session's soft-phone line leaves its calls.
        /// </summary>
        private void LineGone(Session session)
        {
            foreach (var call in m_Calls.Where(c => c.Legs.Any(l => l.Line == session)))
                foreach (var leg in call.Legs)
                    Disconnect(leg, "Normal");
        }

        /// <summary>
        /// Removes the legs that were disconnected, and the calls without legs.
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
        /// The call as seen from one of its legs (or from outside, for none): an SPCall under the
        /// line or monitor, with a party per leg, the leg's own one Local.
        /// </summary>
        private static void AddCall(List<JObject> list, JObject parent, Call call, Leg own)
        {
            var view = View(list, "SPCall", parent["ObjectId"] + "." + call.Id, parent, new JObject
            {
                ["InitialDirection"] = own?.Direction == "Inbound" ? "Outbound" : "Inbound",
                ["ACL"] = "{MakeCall,DisconnectCall}"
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
                    ["State"] = leg.State,
                    ["DisconnectCause"] = leg.Cause ?? "Normal",
                    ["DeviceClass"] = leg.Device,
                    ["DataObject"] = leg.User?.Ref,
                    ["ACL"] = "{DisconnectCall}"
                });
                party["Call"] = call.Id;
                party["Leg"] = leg.Id;
            }
        }

        private sealed class Call
        {
            public string Id;
            public readonly List<Leg> Legs = new List<Leg>();
        }

        /// <summary>
        /// A leg of a call: a user on a soft-phone line (or desk phone), or an outside number. Its
        /// direction is seen from the server: the caller's leg comes in, the callee's goes out.
        /// </summary>
        private sealed class Leg
        {
            public string Id;
            public Account User;
            public Session Line;
            public string Device, Address, Name, Direction, State, Cause;
        }
    }
}
