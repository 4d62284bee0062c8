// Stand-in for the server's directory and data-object store: the users, data objects, groups, XML
// documents and the update offer of wpserver.json, with search, query (by class, id, URI and point
// of view), create, update, delete and the functions of the objects, and the data-object-created /
// -updated / -deleted notifications to the data-object monitors of the object's class.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace WPServer
{
    public sealed partial class WPServer
    {
        private List<Account> m_Accounts;
        private string[] m_Classes;
        private ILookup<string, string> m_Functions;
        private readonly List<Item> m_Items = new List<Item>();
        private List<GroupEntry> m_Groups;
        private readonly Dictionary<string, string> m_Documents = new Dictionary<string, string>();
        private JObject m_Update;

        private void Load(JObject data)
        {
            m_Accounts = data["Users"].ToObject<List<Account>>();
            m_Classes = data["DataObjectClasses"].ToObject<string[]>();
            foreach (var o in data["Objects"])
            {
                var attributes = new JObject { ["__class"] = new JArray("String", o["Class"]), ["__id"] = new JArray("String", o["Id"]) };
                foreach (var a in (JObject)o["Attributes"])
                {
                    var value = a.Value as JArray ?? new JArray("String", a.Value);
                    // Paths of the files in the data folder become URLs of this server.
                    if ((string)value[0] == "Uri" && ((string)value[1]).StartsWith("/"))
                        value[1] = "http://127.0.0.1:" + Port + value[1];
                    attributes[a.Key] = value;
                }
                m_Items.Add(new Item { Owner = (string)o["Owner"], A = attributes });
            }
            // A created object gets the functions that the objects of its class carry here.
            m_Functions = m_Items.SelectMany(i => i.A.Properties().Where(a => (string)a.Value[0] == "Function").Select(a => new { i.Class, a.Name })).Distinct().ToLookup(f => f.Class, f => f.Name);
            m_Groups = data["Groups"].ToObject<List<GroupEntry>>();
            foreach (var d in data["Documents"])
                m_Documents[d["Owner"] + "/" + d["Key"]] = (string)d["Xml"];
            var update = (JObject)data["Update"];
            var file = update == null ? null : Path.Combine(m_Folder, "files", (string)update["File"]);
            if (file != null && File.Exists(file))
                using (var md5 = MD5.Create())
                    m_Update = new JObject
                    {
                        ["Name"] = update["Name"],
                        ["Version"] = update["Version"],
                        ["FileType"] = update["FileType"],
                        ["Severity"] = update["Severity"],
                        ["RunArguments"] = update["RunArguments"],
                        ["ChecksumMd5"] = Hex(md5.ComputeHash(File.ReadAllBytes(file))).ToLowerInvariant(),
                        ["Locations"] = new JArray("http://127.0.0.1:" + Port + "/files/" + update["File"])
                    };
        }

        /// <summary>
        /// The update of the data folder, for an application of its name with an older version.
        /// </summary>
        private JObject UpdateFor(JToken app)
        {
            if (m_Update == null || app == null || (string)app["Name"] != (string)m_Update["Name"])
                return null;
            return Version.TryParse((string)app["Version"], out var version) && version >= Version.Parse((string)m_Update["Version"]) ? null : m_Update;
        }

        /// <summary>
        /// The objects a point of view sees: the shared ones and its own.
        /// </summary>
        private IEnumerable<Item> Visible(string pov)
        {
            return m_Items.Where(i => i.Owner == null || i.Owner == pov);
        }

        private Item Find(string pov, string cls, string id)
        {
            return Visible(pov).Where(i => i.Class == cls && i.Id == id).OrderBy(i => i.Owner == null).FirstOrDefault();
        }

        /// <summary>
        /// tel:&lt;number&gt; names the object with that number, &lt;class&gt;:&lt;id&gt; (user:u1) an object by id.
        /// </summary>
        private Item FindByUri(string uri, string pov)
        {
            var colon = uri.IndexOf(':');
            var scheme = uri.Substring(0, colon);
            var value = uri.Substring(colon + 1);
            return scheme == "tel"
                ? Visible(pov).Where(i => Value(i, "ipPhone") == value || Value(i, "mobile") == value).OrderBy(i => i.Class != "user").FirstOrDefault()
                : Find(pov, scheme, value);
        }

        private static string Value(Item item, string name)
        {
            return (string)item?.A[name]?[1];
        }

        private static void Set(Item item, string name, string type, string value)
        {
            item.A[name] = new JArray(type, value);
        }

        private Account AccountOf(string reference)
        {
            return m_Accounts.FirstOrDefault(a => a.Ref == reference);
        }

        private JObject Search(JObject p, string pov)
        {
            var text = (string)p["Text"];
            var phone = (string)p["PhoneNumber"];
            var classes = p["Classes"]?.ToObject<string[]>();
            var exact = (bool?)p["ExactPhoneNumberMatch"] == true;
            var found = Visible(pov).Where(i => i.A["cn"] != null && (classes == null || classes.Contains(i.Class)) &&
                ((!string.IsNullOrEmpty(text) && Value(i, "cn").IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0) ||
                 (!string.IsNullOrEmpty(phone) && new[] { Value(i, "ipPhone"), Value(i, "mobile") }.Any(n => n != null && (exact ? n == phone : n.EndsWith(phone))))))
                .Skip((int?)p["Offset"] ?? 0).ToList();
            var max = (int?)p["MaxRows"] ?? 0;
            if (found.Count == 0)
                return Error(404, "ObjectNotFound", "no match");
            return new JObject
            {
                ["Entries"] = new JArray(found.Take(max > 0 ? max : found.Count).Select(i => new JObject
                {
                    ["CommonName"] = Value(i, "cn"),
                    ["ObjectClass"] = i.Class,
                    ["ObjectId"] = i.Id,
                    ["PrimaryPhoneNumber"] = Value(i, "ipPhone") ?? Value(i, "mobile")
                })),
                ["HasMore"] = max > 0 && found.Count > max
            };
        }

        private JObject Query(JObject p, string pov)
        {
            var results = new JArray();
            foreach (var q in p["Queries"])
            {
                var uri = (string)q["ObjectUri"];
                var id = (string)q["ObjectId"];
                var items = uri != null ? new[] { FindByUri(uri, pov) }.Where(i => i != null).ToList()
                    : id != null ? new[] { Find(pov, (string)q["ObjectClass"], id) }.Where(i => i != null).ToList()
                    : Visible(pov).Where(i => i.Class == (string)q["ObjectClass"]).ToList();
                // A URI that names nothing gives no result at all, which the client reports as
                // not found.
                if (uri == null || items.Count > 0)
                    results.Add(new JObject { ["ObjectClass"] = uri == null ? q["ObjectClass"] : items[0].Class, ["Objects"] = new JArray(items.Select(i => i.A)) });
            }
            return new JObject { ["Result"] = results };
        }

        private JObject CreateDataObject(JObject p, string pov)
        {
            var cls = (string)p["ObjectClass"];
            var id = (string)p["ObjectId"] ?? "n" + ++m_counter;
            if (m_Items.Any(i => i.Owner == pov && i.Class == cls && i.Id == id))
                return Error(400, "BadRequest", cls + "|" + id + " exists");
            var item = new Item { Owner = pov, A = new JObject { ["__class"] = new JArray("String", cls), ["__id"] = new JArray("String", id), ["__acl"] = new JArray("String", "du") } };
            Merge(item, (JObject)p["Attributes"]);
            foreach (var name in m_Functions[cls])
                Set(item, name, "Function", "()");
            m_Items.Add(item);
            NotifyDataObject("data-object-created", item);
            return new JObject();
        }

        /// <summary>
        /// Merges the attributes into the object; an object not yet stored is created.
        /// </summary>
        private JObject UpdateDataObject(JObject p, string pov)
        {
            var item = Find(pov, (string)p["ObjectClass"], (string)p["ObjectId"]);
            if (item == null)
                return CreateDataObject(p, pov);
            if (!Allows(item, 'u'))
                return Error(403, "Forbidden", "the object cannot be updated");
            Merge(item, (JObject)p["Attributes"]);
            NotifyDataObject("data-object-updated", item);
            return new JObject();
        }

        private JObject DeleteDataObject(JObject p, string pov)
        {
            var item = Find(pov, (string)p["ObjectClass"], (string)p["ObjectId"]);
            if (item == null)
                return Error(404, "ObjectNotFound", "no " + p["ObjectClass"] + "|" + p["ObjectId"]);
            if (!Allows(item, 'd'))
                return Error(403, "Forbidden", "the object cannot be deleted");
            m_Items.Remove(item);
            NotifyDataObject("data-object-deleted", item);
            return new JObject();
        }

        /// <summary>
        /// The client's attributes, without the ones the server keeps: class, id, permissions and
        /// functions.
        /// </summary>
        private static void Merge(Item item, JObject attributes)
        {
            foreach (var a in attributes ?? new JObject())
                if (!a.Key.StartsWith("__") && (string)a.Value[0] != "Function")
                    item.A[a.Key] = a.Value;
        }

        private static bool Allows(Item item, char permission)
        {
            return Value(item, "__acl")?.Split('|')[0].IndexOf(permission) >= 0;
        }

        /// <summary>
        /// Does the work of the function attribute on the object it names.
        /// </summary>
        private JObject Invoke(JObject p, string pov)
        {
            var item = Find(pov, (string)p["ObjectClass"], (string)p["ObjectId"]);
            var name = (string)p["AttributeName"];
            if (item == null || (string)item.A[name]?[0] != "Function")
                return Error(404, "ObjectNotFound", "no function " + name);
            var message = item.Class == "message" || item.Class == "recording";
            if (item.Class == "activity-button" && name == "fnActivate")
            {
                // The button sets its owner's presence: its status, its template's name, its
                // subject and the return time its time part gives.
                var owner = AccountOf(item.Owner);
                owner.Status = Value(item, "status");
                owner.Subject = Value(item, "subject");
                owner.Activity = Value(Find(null, "activity-template", Value(item, "activityTemplate")?.Split('|')[1]), "cn");
                owner.Returns = ReturnTime(item);
            }
            else if (item.Class == "telephony-route" && name == "fnActivate")
            {
                // One route of the owner is active.
                foreach (var route in m_Items.Where(i => i.Class == item.Class && i.Owner == item.Owner).ToList())
                    if (Value(route, "active") != (route == item ? "True" : "False"))
                    {
                        Set(route, "active", "Boolean", route == item ? "True" : "False");
                        NotifyDataObject("data-object-updated", route);
                    }
            }
            else if (message && name == "fnForward")
            {
                // A copy goes to the user or group the argument names.
                var target = (string)p["Arguments"]?[0];
                if (target == null || !target.Contains("|"))
                    return Error(400, "BadInput", "no target");
                var copy = new Item { Owner = target, A = (JObject)item.A.DeepClone() };
                Set(copy, "__id", "String", "n" + ++m_counter);
                Set(copy, "status", "Enum", "New");
                Set(copy, "forwardedFrom", "DataObjectReference", item.Owner);
                Set(copy, "dateForwardedUtc", "DateTimeUtc", DateTime.UtcNow.ToString("o"));
                m_Items.Add(copy);
                NotifyDataObject("data-object-created", copy);
            }
            else if (message && (name == "fnArchive" || name == "fnListened" || name == "fnMarkAsOld" || name == "fnMarkAsNew"))
            {
                Set(item, "status", "Enum", name == "fnArchive" ? "Archived" : name == "fnListened" ? "UserListened" : name == "fnMarkAsOld" ? "Old" : "New");
                if (name == "fnListened" && item.A["dateFirstOpenUtc"] == null)
                    Set(item, "dateFirstOpenUtc", "DateTimeUtc", DateTime.UtcNow.ToString("o"));
                NotifyDataObject("data-object-updated", item);
            }
            else
                return Error(501, "NotImplemented", name + " of " + item.Class);
            return new JObject { ["Result"] = new JArray() };
        }

        /// <summary>
        /// The time a button's "timePart" gives: Int32 or TimeSpan minutes from now, a Time
        /// of day today or, once past, tomorrow, "NWD" the next weekday; "UFN" or none gives none.
        /// </summary>
        private static DateTime? ReturnTime(Item button)
        {
            var value = Value(button, "timePart");
            var now = DateTime.Now;
            switch ((string)button.A["timePart"]?[0])
            {
            case "Int32":
                return int.TryParse(value, out var minutes) ? now.AddMinutes(minutes) : (DateTime?)null;
            case "TimeSpan":
                return TimeSpan.TryParse(value, out var span) ? now.AddMinutes((int)span.TotalMinutes) : (DateTime?)null;
            case "Time":
                if (!TimeSpan.TryParse(value, out var time))
                    return null;
                return now.Date + time > now ? now.Date + time : now.Date.AddDays(1) + time;
            case "String" when value == "NWD":
                var day = now.Date.AddDays(1);
                while (day.DayOfWeek == DayOfWeek.Saturday || day.DayOfWeek == DayOfWeek.Sunday)
                    day = day.AddDays(1);
                return day;
            default:
                return null;
            }
        }

        /// <summary>
        /// Tells the data-object monitors of the object's class (of its owner, or all for a shared
        /// object) that it was created, updated or deleted.
        /// </summary>
        private void NotifyDataObject(string method, Item item)
        {
            foreach (var session in m_Sessions)
                foreach (var view in session.Shown.Values.Where(v => (string)v["ObjectType"] == "MDataObjectMonitor" && (string)v["Class"] == item.Class && (item.Owner == null || item.Owner == (string)v["Owner"])).ToList())
                {
                    var target = new JObject { ["ObjectType"] = "MDataObjectMonitor", ["ObjectId"] = view["ObjectId"] };
                    Notify(session, method, method == "data-object-deleted"
                        ? new JObject { ["ObjectClass"] = item.Class, ["ObjectId"] = item.Id, ["Target"] = target }
                        : new JObject { ["Object"] = item.A, ["Partial"] = false, ["Target"] = target });
                }
        }

        /// <summary>
        /// A data object: its attributes as the client reads them (name: [type, value...]) and its
        /// owner ("class|id"), none for shared objects.
        /// </summary>
        private sealed class Item
        {
            public string Owner;
            public JObject A;

            public string Class => (string)A["__class"][1];

            public string Id => (string)A["__id"][1];
        }

        private sealed class GroupEntry
        {
            public string Id;
            public List<string> Members;
            public HashSet<string> LoggedOn;
            public string Mode;
        }
    }
}
