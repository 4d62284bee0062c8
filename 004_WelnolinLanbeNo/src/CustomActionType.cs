/*
 * Represents a custom action type by its string name, backed by a two-way table between
 * CustomActionTypeId values and the known "wp." names. Equality, hashing and ToString use only the
 * name, so a type built from an id and one built from the matching name string compare equal. Id
 * maps the name back through the reverse table and yields Unknown for any name outside it. The
 * implicit conversion lets CustomActionTypeId values be passed wherever this struct is expected.
 */
namespace Welnolin.LanbeNo {
    using System;
    using System.Collections.Generic;

    public struct CustomActionType : IEquatable<CustomActionType> {

        private static readonly IDictionary<CustomActionTypeId, string> ms_EnumKeys;
        private static readonly IDictionary<string, CustomActionTypeId> ms_StringKeys;

        /// <summary>
        /// A default instance has a null name, so IsEvent, Equals and GetHashCode throw
        /// NullReferenceException on it, and Id throws when the dictionary lookup gets a null key.
        /// </summary>
        private readonly string m_name;

        public CustomActionTypeId Id {
            get { return Get(m_name); }
        }

        /// <summary>
        /// None of the table names ends in "-event", and enum member names cannot contain a hyphen,
        /// so this is true only for a type built from a name string that ends that way.
        /// </summary>
        public bool IsEvent {
            get { return m_name.EndsWith("-event"); }
        }

        public string Name {
            get { return m_name; }
        }

        static CustomActionType() {
            ms_EnumKeys = new Dictionary<CustomActionTypeId, string>() {
                { CustomActionTypeId.WPAnsweredCallEvent,       "wp.answered-call" },
                { CustomActionTypeId.WPAppLogoffEvent,          "wp.app-logoff" },
                { CustomActionTypeId.WPAppLogonEvent,           "wp.app-logon" },
                { CustomActionTypeId.WPCallHangupEvent,         "wp.call-hangup" },
                { CustomActionTypeId.WPCallRejectEvent,         "wp.call-reject" },
                { CustomActionTypeId.WPContactSearch,           "wp.contact-search" },
                { CustomActionTypeId.WPIncommingCallEvent,      "wp.incomming-call" },
                { CustomActionTypeId.WPPhoneNumberSearch,       "wp.phonenumber-search" },
                { CustomActionTypeId.WPMissedCallEvent,         "wp.missed-call" },
                { CustomActionTypeId.WPNewVoicemailEvent,       "wp.new-voicemail" },
                { CustomActionTypeId.WPNewCallInEmptyGroupEvent,"wp.new-call-in-empty-group" },
            };
            // Built as the exact inverse of ms_EnumKeys; Dictionary.Add would throw here if two
            // ids shared a name.
            ms_StringKeys = new Dictionary<string, CustomActionTypeId>();
            foreach (var kv in ms_EnumKeys)
                ms_StringKeys.Add(kv.Value, kv.Key);
        }


        public CustomActionType(CustomActionTypeId id) {
            // An id missing from the table takes the enum member's own name, which is not in the
            // table and so maps back to Unknown.
            m_name = Get(id) ?? id.ToString();
        }

        /// <summary>
        /// Any non-empty string is accepted without checking the table, so an unlisted name still
        /// works for equality, and its Id is Unknown.
        /// </summary>
        public CustomActionType(string name) {
            Constraints.NotNullOrEmpty(name, "name");
            m_name = name;
        }

        /// <summary>
        /// A plain string that matches the name also counts as equal, e.g. Equals("wp.app-logon")
        /// is true for WPAppLogonEvent. The reverse, string.Equals given this struct, is false.
        /// </summary>
        public override bool Equals(object obj) {
            if (obj is CustomActionType)
                return Equals((CustomActionType)obj);
            return m_name.Equals(obj);
        }

        public bool Equals(CustomActionType other) {
            return m_name == other.m_name;
        }

        public override int GetHashCode() {
            return m_name.GetHashCode();
        }

        public override string ToString() {
            return m_name;
        }

        #region Static Operators

        public static implicit operator CustomActionType(CustomActionTypeId id) {
            return new CustomActionType(id);
        }

        public static bool operator == (CustomActionType a, CustomActionType b) {
            return a.m_name == b.m_name;
        }

        public static bool operator != (CustomActionType a, CustomActionType b) {
            return a.m_name != b.m_name;
        }

        #endregion
        #region Private Functions

        private static string Get(CustomActionTypeId type) {
            string result;
            if (!ms_EnumKeys.TryGetValue(type, out result))
                return null;
            return result;
        }

        private static CustomActionTypeId Get(string type) {
            CustomActionTypeId result;
            if (!ms_StringKeys.TryGetValue(type, out result))
                return CustomActionTypeId.Unknown;
            return result;
        }

        #endregion
    }
}
