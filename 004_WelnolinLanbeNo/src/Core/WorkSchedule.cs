/*
 * Reads and writes a work schedule as XML: a schemas root holding schema elements. Each schema has
 * opening hours, flags and routing attributes, plus weekday children and close children for
 * closing periods. Deserialize walks the children in order, hands each recognised element to its
 * type's Deserialize and skips the rest, and Serialize writes the same names back. Attribute
 * values that fail to parse fall back to defaults rather than throwing. Weekday names pass through
 * the two ConvertDayOfWeek overloads in both directions.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Welnolin.LanbeNo.Core
{
    public sealed class WorkSchedule : XmlObject
    {
        public IReadOnlyList<Schema> Schemas { get; set; }
        /// <summary>
        /// Stored as an int in the flags attribute; Open | MobileDevices is 0x0021 and is written
        /// as "33".
        /// </summary>
        [Flags]
        public enum SchemaFlag : int
        {
            Open = 0x0001,
            Close = 0x0002,
            FixedDevices = 0x0010,
            MobileDevices = 0x0020,
        }

        internal override void Deserialize(XmlReader xr)
        {
            xr.MoveToContent();
            // Read before ReadStartElement, because after that call the reader sits on the next
            // node.
            var isEmpty = xr.IsEmptyElement;
            // Throws XmlException if the root element is not named schemas.
            xr.ReadStartElement("schemas");
            var schemas = new List<Schema>();
            if (isEmpty)
            {
                this.Schemas = schemas;
                return;
            }
            // Every pass moves the reader, since Schema.Deserialize consumes its whole element and
            // anything else is skipped, so the loop stops at the closing schemas tag.
            while (xr.NodeType != XmlNodeType.EndElement)
            {
                if (xr.LocalName == "schema")
                {
                    var schema = new Schema();
                    schema.Deserialize(xr);
                    schemas.Add(schema);
                }
                else
                {
                    xr.Skip();
                }
            }
            this.Schemas = schemas;
            xr.ReadEndElement();
        }
        internal override void Serialize(XmlWriter xw)
        {
            xw.WriteStartElement("schemas");
            // A null Schemas list writes an empty schemas element.
            if (Schemas != null)
                for (int i = 0, n = Schemas.Count; i < n; i++)
                    Schemas[i].Serialize(xw);
            xw.WriteEndElement();
        }

        public sealed class Schema
        {
            public bool Active;
            public string CallProfileId;
            public TimeSpan CloseTime;
            public IReadOnlyList<Close> Closings;
            public IReadOnlyList<Weekday> Days;
            public SchemaFlag Flags;
            public string Name;
            public string Id;
            public bool IsTemplate;
            public int Order;
            public bool Inherited;
            public TimeSpan OpenTime;
            public int PABXCode;
            public string RedirectNumber;

            /// <summary>
            /// Keeps an existing id; only a null or empty Id gets a new GUID string.
            /// </summary>
            public void GenerateId()
            {
                if (String.IsNullOrEmpty(this.Id))
                    this.Id = Guid.NewGuid().ToString();
            }
            internal void Deserialize(XmlReader xr)
            {
                // All attributes are read while the reader is still on the start tag, before it
                // moves to any child.
                Id = xr.GetAttribute("id");
                Name = xr.GetAttribute("name");
                // On failure, TryParse writes 0 or TimeSpan.Zero into its out field, so a missing
                // or bad order, open, close or pabx-code resets that field; Flags is assigned only
                // on success and keeps its earlier value.
                Int32.TryParse(xr.GetAttribute("order"), out Order);
                // Booleans are integer flags: "1" or any positive number is true, while "0",
                // "true" or a missing attribute is false.
                Inherited = Int32.TryParse(xr.GetAttribute("inherited"), out var inherited) && inherited > 0;
                Active = Int32.TryParse(xr.GetAttribute("active"), out var active) && active > 0;
                TimeSpan.TryParse(xr.GetAttribute("open"), out OpenTime);
                TimeSpan.TryParse(xr.GetAttribute("close"), out CloseTime);
                if (Int32.TryParse(xr.GetAttribute("flags"), out var flags))
                    Flags = (SchemaFlag)flags;
                RedirectNumber = xr.GetAttribute("redirect-number");
                CallProfileId = xr.GetAttribute("call-profile-id");
                Int32.TryParse(xr.GetAttribute("pabx-code"), out PABXCode);
                IsTemplate = Int32.TryParse(xr.GetAttribute("template"), out var template) && template > 0;

                // An empty schema element is consumed with Skip, which leaves Days and Closings as
                // they were, null for a new Schema.
                if (xr.IsEmptyElement)
                {
                    xr.Skip();
                    return;
                }
                xr.ReadStartElement();
                var days = new List<Weekday>();
                var closings = new List<Close>();
                while (xr.NodeType != XmlNodeType.EndElement)
                {
                    switch (xr.LocalName)
                    {
                        case "weekday":
                            {
                                var day = new Weekday();
                                day.Deserialize(xr);
                                days.Add(day);
                            }
                            break;
                        case "close":
                            {
                                var close = new Close();
                                close.Deserialize(xr);
                                closings.Add(close);
                            }
                            break;
                    }
                    // Weekday and Close read only attributes and leave the reader in place, so
                    // this Skip is what moves past each child, recognised or not.
                    xr.Skip();
                }
                this.Days = days;
                this.Closings = closings;
                xr.ReadEndElement();
            }
            internal void Serialize(XmlWriter xw)
            {
                xw.WriteStartElement("schema");
                if (!String.IsNullOrEmpty(Id))
                    xw.WriteAttributeString("id", Id);
                if (!String.IsNullOrEmpty(Name))
                    xw.WriteAttributeString("name", Name);
                // order, active, open, close, pabx-code and flags are always written; inherited is
                // written only when true.
                xw.WriteAttributeString("order", Order.ToString());
                xw.WriteAttributeString("active", Active ? "1" : "0");
                // "hh':'mm" keeps only the hours and minutes components, so 08:30:45 becomes
                // "08:30" and 1.02:00 becomes "02:00".
                xw.WriteAttributeString("open", OpenTime.ToString("hh':'mm"));
                xw.WriteAttributeString("close", CloseTime.ToString("hh':'mm"));
                xw.WriteAttributeString("pabx-code", PABXCode.ToString());
                xw.WriteAttributeString("flags", ((int)Flags).ToString());
                if (RedirectNumber != null)
                    xw.WriteAttributeString("redirect-number", RedirectNumber);
                if (CallProfileId != null)
                    xw.WriteAttributeString("call-profile-id", CallProfileId);
                if (Inherited)
                    xw.WriteAttributeString("inherited", "1");
                if (Days != null)
                    for (int i = 0, n = Days.Count; i < n; i++)
                        Days[i].Serialize(xw);
                if (Closings != null)
                    for (int i = 0, n = Closings.Count; i < n; i++)
                        Closings[i].Serialize(xw);
                xw.WriteEndElement();
            }
        }
        public sealed class Close
        {
            public string CallProfileId;
            public IReadOnlyList<DayOfWeek> Days;
            public string Name;
            public SchemaFlag Flags;
            public TimeSpan FromTime;
            public int PABXCode;
            public TimeSpan ToTime;
            public string RedirectNumber;

            internal void Deserialize(XmlReader xr)
            {
                Name = xr.GetAttribute("name");
                // FromTime comes from the close attribute and ToTime from open; Serialize writes
                // them back under the same names.
                TimeSpan.TryParse(xr.GetAttribute("close"), out FromTime);
                TimeSpan.TryParse(xr.GetAttribute("open"), out ToTime);
                Int32.TryParse(xr.GetAttribute("pabx-code"), out PABXCode);
                RedirectNumber = xr.GetAttribute("redirect-number");
                CallProfileId = xr.GetAttribute("call-profile-id");
                if (Int32.TryParse(xr.GetAttribute("flags"), out var flags))
                    Flags = (SchemaFlag)flags;
                var days = new List<DayOfWeek>();
                // Tokens are not trimmed, so "mon,fri" gives Monday and Friday, while "mon, fri"
                // turns " fri" into (DayOfWeek)(-1). A missing attribute gives an empty list, not
                // null.
                var ds = xr.GetAttribute("days");
                if (!String.IsNullOrEmpty(ds))
                {
                    var tokens = ds.Split(new[] { ',' });
                    for (int i = 0, n = tokens.Length; i < n; i++)
                        days.Add(ConvertDayOfWeek(tokens[i]));
                }
                this.Days = days;
            }
            internal void Serialize(XmlWriter xw)
            {
                xw.WriteStartElement("close");
                if (!String.IsNullOrEmpty(Name))
                    xw.WriteAttributeString("name", Name);
                xw.WriteAttributeString("close", FromTime.ToString("hh':'mm"));
                xw.WriteAttributeString("open", ToTime.ToString("hh':'mm"));
                xw.WriteAttributeString("pabx-code", PABXCode.ToString());
                xw.WriteAttributeString("flags", ((int)Flags).ToString());
                // Null or empty Days leave out the days attribute, which reads back as an empty
                // list.
                if (this.Days != null && this.Days.Count > 0)
                {
                    var txt = string.Empty;
                    for (int i = 0, n = this.Days.Count; i < n; i++)
                    {
                        if (i > 0)
                            txt += ",";
                        txt += ConvertDayOfWeek(this.Days[i]);
                    }
                    xw.WriteAttributeString("days", txt);
                }
                if (RedirectNumber != null)
                    xw.WriteAttributeString("redirect-number", RedirectNumber);
                if (CallProfileId != null)
                    xw.WriteAttributeString("call-profile-id", CallProfileId);
                xw.WriteEndElement();
            }
        }
        public sealed class Weekday
        {
            public DayOfWeek Id;
            internal void Deserialize(XmlReader xr)
            {
                this.Id = ConvertDayOfWeek(xr.GetAttribute("id"));
            }
            internal void Serialize(XmlWriter xw)
            {
                xw.WriteStartElement("weekday");
                xw.WriteAttributeString("id", ConvertDayOfWeek(this.Id));
                xw.WriteEndElement();
            }
        }

        /// <summary>
        /// Case-insensitive through ToLower; null or any other text maps to (DayOfWeek)(-1), which
        /// the other overload writes as "unknown".
        /// </summary>
        private static DayOfWeek ConvertDayOfWeek(string dow)
        {
            switch (dow?.ToLower())
            {
                case "mon":
                    return DayOfWeek.Monday;
                case "tue":
                    return DayOfWeek.Tuesday;
                case "wed":
                    return DayOfWeek.Wednesday;
                case "thu":
                    return DayOfWeek.Thursday;
                case "fri":
                    return DayOfWeek.Friday;
                case "sat":
                    return DayOfWeek.Saturday;
                case "sun":
                    return DayOfWeek.Sunday;
                default:
                    return (DayOfWeek)(-1);
            }
        }
        /// <summary>
        /// Inverse of the string overload; any value outside Monday to Sunday, including -1, gives
        /// "unknown", which reads back as -1.
        /// </summary>
        private static string ConvertDayOfWeek(DayOfWeek dow)
        {
            switch (dow)
            {
                case DayOfWeek.Monday:
                    return "mon";
                case DayOfWeek.Tuesday:
                    return "tue";
                case DayOfWeek.Wednesday:
                    return "wed";
                case DayOfWeek.Thursday:
                    return "thu";
                case DayOfWeek.Friday:
                    return "fri";
                case DayOfWeek.Saturday:
                    return "sat";
                case DayOfWeek.Sunday:
                    return "sun";
                default:
                    return "unknown";
            }
        }
    }
}
