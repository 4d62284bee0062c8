/*
 * Parses and answers queries on an access string of up to three '|'-separated segments: flag
 * letters c, d and u, a comma-separated list of related object classes, and a semicolon-separated
 * list of attribute entries. Related entries may carry '+' to allow creating that class, plus a
 * braced attribute list of their own. Attribute entries use a leading '-' to deny read and a
 * trailing '+' to allow write, and "*" sets the result for unlisted names. Property-name overloads
 * first translate through DataObjectFactory. ToString rebuilds the string from the valid entries.
 */
using System;
using System.Collections.Generic;

namespace Welnolin.LanbeNo.DataObjects
{
    public struct DataObjectPermissions
    {
        internal const string ATTRIBUTE_NAME = "__acl";

        /// <summary>
        /// Zero value with null flags and no lists. CanDelete, CanUpdate, CanCreate and class-based
        /// reads return false, while attribute reads without a class return true.
        /// </summary>
        internal static readonly DataObjectPermissions Default;
        private readonly IReadOnlyList<AttributePermission> m_AttributePermissions;
        private readonly string m_currentDataObjectClass;
        private readonly IReadOnlyList<RelatedObjectPermission> m_RelatedObjectPermissions;
        /// <summary>
        /// Flags segment; only whether a letter is present matters, not order or repeats.
        /// </summary>
        private readonly string m_str;

        /// <summary>
        /// Example: "u|contact+{name+;-pin}|*;-secret" gives flags "u" and one related class,
        /// contact, that may be created, with name readable and writable and pin neither. The top
        /// level leaves secret unreadable and every other attribute readable but not writable.
        /// Without any '|' the whole string is the flags and both lists stay null; segments after
        /// the third are ignored.
        /// </summary>
        internal DataObjectPermissions(string currentDataObjectClass, string str)
        {
            Constraints.NotNullOrEmpty(currentDataObjectClass, nameof(currentDataObjectClass));

            m_currentDataObjectClass = currentDataObjectClass;

            if (!String.IsNullOrEmpty(str) && str.IndexOf('|') >= 0)
            {
                string[] sa = str.Split('|');
                m_str = sa[0];

                if (sa.Length > 1)
                {
                    m_RelatedObjectPermissions = ParseRelatedObjectPermissions(sa[1]);

                    if (sa.Length > 2)
                        m_AttributePermissions = ParseAttributePermissions(sa[2]);
                    else
                        m_AttributePermissions = null;
                }
                else
                {
                    m_RelatedObjectPermissions = null;
                    m_AttributePermissions = null;
                }
            }
            else
            {
                m_str = str ?? String.Empty;
                m_AttributePermissions = null;
                m_RelatedObjectPermissions = null;
            }
        }

        /// <summary>
        /// Builds flags in the fixed order c, d, u, e.g. create plus update gives "cu". Related
        /// permissions become an empty list rather than null, so class-based create and read checks
        /// find no entry and return false. The null attribute list lets every attribute be read
        /// and, with update set, written.
        /// </summary>
        internal DataObjectPermissions(string currentDataObjectClass, bool create, bool delete, bool update)
        {
            Constraints.NotNullOrEmpty(currentDataObjectClass, nameof(currentDataObjectClass));

            m_currentDataObjectClass = currentDataObjectClass;
            m_RelatedObjectPermissions = Empty<RelatedObjectPermission>.ReadOnlyList;
            m_AttributePermissions = null;

            string str = String.Empty;

            if (create)
                str += 'c';
            if (delete)
                str += 'd';
            if (update)
                str += 'u';

            m_str = str;
        }

        #region Public methods

        public bool CanCreate(string dataObjectClass)
        {
            Constraints.NotNullOrEmpty(dataObjectClass, nameof(dataObjectClass));

            // Creation is decided by the related-object entry alone; the flags segment isn't
            // consulted. With a null attribute name only a "*" entry in that class's braces
            // matters, so "contact+{*}" denies creation because "*" lacks '+', while "contact+" or
            // "contact+{*+}" allows it.
            return CanCreateInternal(dataObjectClass, null);
        }

        public bool CanCreateAttribute(string dataObjectClass, string attributeName)
        {
            Constraints.NotNullOrEmpty(dataObjectClass, nameof(dataObjectClass));
            Constraints.NotNullOrEmpty(attributeName, nameof(attributeName));

            return CanCreateInternal(dataObjectClass, attributeName);
        }

        public bool CanCreateProperty(string dataObjectClass, string propertyName)
        {
            Constraints.NotNullOrEmpty(dataObjectClass, nameof(dataObjectClass));
            Constraints.NotNullOrEmpty(propertyName, nameof(propertyName));

            return CanCreateAttribute(dataObjectClass, GetAttributeNameFromPropertyName(dataObjectClass, propertyName));
        }

        /// <summary>
        /// Deletion and update depend only on the 'd' and 'u' letters of the flags segment.
        /// </summary>
        public bool CanDelete() => HasPermission('d');

        public bool CanRead(string dataObjectClass)
        {
            Constraints.NotNullOrEmpty(dataObjectClass, nameof(dataObjectClass));

            // Any valid related entry for the class grants reading the class itself; no '+' is
            // needed.
            return CanReadInternal(dataObjectClass, null);
        }

        public bool CanReadAttribute(string attributeName)
        {
            Constraints.NotNullOrEmpty(attributeName, nameof(attributeName));

            return CanReadInternal(null, attributeName);
        }

        public bool CanReadAttribute(string dataObjectClass, string attributeName)
        {
            Constraints.NotNullOrEmpty(dataObjectClass, nameof(dataObjectClass));
            Constraints.NotNullOrEmpty(attributeName, nameof(attributeName));

            return CanReadInternal(dataObjectClass, attributeName);
        }

        public bool CanReadProperty(string propertyName)
        {
            Constraints.NotNullOrEmpty(propertyName, nameof(propertyName));

            string attributeName = GetAttributeNameFromPropertyName(propertyName);

            // A property with no attribute translation is treated as unreadable instead of
            // reaching CanReadAttribute's argument check.
            return !String.IsNullOrEmpty(attributeName) ? CanReadAttribute(attributeName) : false;
        }

        public bool CanReadProperty(string dataObjectClass, string propertyName)
        {
            Constraints.NotNullOrEmpty(dataObjectClass, nameof(dataObjectClass));
            Constraints.NotNullOrEmpty(propertyName, nameof(propertyName));

            return CanReadAttribute(dataObjectClass, GetAttributeNameFromPropertyName(dataObjectClass, propertyName));
        }

        public bool CanUpdate() => HasPermission('u');

        public bool CanUpdateAttribute(string attributeName)
        {
            Constraints.NotNullOrEmpty(attributeName, "Attribute");

            
            // Requires the 'u' flag first, then consults the top-level attribute list. With flags
            // "u" and attributes "*;name+", name is updatable and any other attribute is not,
            // because "*" lacks '+'; with no attribute list every attribute is updatable.
            return CanUpdate() ? CanUpdateInternal(null, attributeName) : false;
        }

        public bool CanUpdateProperty(string propertyName)
        {
            Constraints.NotNullOrEmpty(propertyName, nameof(propertyName));

            string attributeName = GetAttributeNameFromPropertyName(propertyName);

            return !String.IsNullOrEmpty(attributeName) ? CanUpdateAttribute(attributeName) : false;
        }

        /// <summary>
        /// Rebuilds the three-segment form from valid entries only. With no valid related entry but
        /// some attribute entries, "||" keeps the attributes in the third segment, e.g. flags "u"
        /// plus "*" gives "u||*". With neither list, the flags alone are returned.
        /// </summary>
        public override string ToString()
        {
            string valueString = null;

            if (m_RelatedObjectPermissions != null && m_RelatedObjectPermissions.Count > 0)
                for (int i = 0, n = m_RelatedObjectPermissions.Count; i < n; ++i)
                {
                    RelatedObjectPermission rp = m_RelatedObjectPermissions[i];
                    if (rp.IsValid)
                    {
                        if (valueString == null)
                            valueString = m_str + '|';
                        else
                            valueString += ',';

                        valueString += rp.ToString();
                    }
                }

            if (m_AttributePermissions != null && m_AttributePermissions.Count > 0)
            {
                if (valueString == null)
                    valueString = m_str + "||";
                else
                    valueString += '|';

                int count = 0;

                for (int i = 0, n = m_AttributePermissions.Count; i < n; ++i)
                {
                    AttributePermission ap = m_AttributePermissions[i];
                    if (ap.IsValid)
                    {
                        if (count > 0)
                            valueString += ';';

                        valueString += ap.ToString();

                        count++;
                    }
                }
            }

            return valueString ?? m_str;
        }

        #endregion Public methods

        #region Internal methods

        private bool CanCreateInternal(string dataObjectClass, string attributeName)
        {
            if (m_RelatedObjectPermissions == null)
                return false;

            // Find permission in related objects

            RelatedObjectPermission rop = default;

            // The first valid entry with a matching class name wins and later duplicates are
            // ignored. An unmatched class leaves rop as the invalid default.
            for (int i = 0, n = m_RelatedObjectPermissions.Count; i < n; ++i)
            {
                RelatedObjectPermission currentRop = m_RelatedObjectPermissions[i];
                if (currentRop.IsValid && currentRop.Name == dataObjectClass)
                {
                    rop = currentRop;
                    break;
                }
            }

            if (!rop.IsValid)
                return false;

            if (!rop.CanCreate)
                return false;

            if (rop.AttributePermissions == null)
                return true;

            // Find permission on attribute

            bool defaultResult = true;

            for (int i = 0, n = rop.AttributePermissions.Count; i < n; ++i)
            {
                AttributePermission ap = rop.AttributePermissions[i];
                if (ap.IsValid)
                {
                    // An exact name match returns at once wherever it sits, while "*" only sets
                    // the fallback; a later "*" overrides an earlier one.
                    if (ap.Name == "*")
                        defaultResult = ap.CanWrite;
                    else if (ap.Name == attributeName)
                        return ap.CanWrite;
                }
            }

            return defaultResult;
        }

        /// <summary>
        /// Without a class, the top-level attribute list decides and a missing list allows
        /// everything. With a class, the related entry must exist, and its braced list then decides
        /// per attribute.
        /// </summary>
        private bool CanReadInternal(string dataObjectClass, string attributeName)
        {
            // Find permission on attribute 

            if (dataObjectClass == null)
            {
                if (m_AttributePermissions == null)
                    return true;

                bool defaultAttributeResult = true;

                for (int i = 0, n = m_AttributePermissions.Count; i < n; ++i)
                {
                    AttributePermission ap = m_AttributePermissions[i];
                    if (ap.IsValid)
                    {
                        if (ap.Name == "*")
                            defaultAttributeResult = ap.CanRead;
                        else if (ap.Name == attributeName)
                            return ap.CanRead;
                    }
                }

                return defaultAttributeResult;
            }

            // Find permission in related objects

            if (m_RelatedObjectPermissions == null)
                return false;

            RelatedObjectPermission rop = default;

            for (int i = 0, n = m_RelatedObjectPermissions.Count; i < n; ++i)
            {
                RelatedObjectPermission currentRop = m_RelatedObjectPermissions[i];
                if (currentRop.IsValid && currentRop.Name == dataObjectClass)
                {
                    rop = currentRop;
                    break;
                }
            }

            if (!rop.IsValid)
                return false;

            // Reading the class itself, or a class entry without braces, is allowed once the entry
            // exists.
            if (attributeName == null || rop.AttributePermissions == null)
                return true;

            // Find permission on attribute

            bool defaultResult = true;

            for (int i = 0, n = rop.AttributePermissions.Count; i < n; ++i)
            {
                AttributePermission ap = rop.AttributePermissions[i];
                if (ap.IsValid)
                {
                    if (ap.Name == "*")
                        defaultResult = ap.CanRead;
                    else if (ap.Name == attributeName)
                        return ap.CanRead;
                }
            }

            return defaultResult;
        }

        /// <summary>
        /// Serves only top-level attributes, and a non-null class argument throws. Here a "*" entry
        /// without '+' denies writing unlisted attributes, while the same entry still allows
        /// reading them.
        /// </summary>
        private bool CanUpdateInternal(string dataObjectClass, string attributeName)
        {
            if (dataObjectClass != null)
                throw new InvalidOperationException("wut");

            if (m_AttributePermissions == null)
                return true;

            bool defaultResult = true;

            for (int i = 0, n = m_AttributePermissions.Count; i < n; ++i)
            {
                AttributePermission ap = m_AttributePermissions[i];
                if (ap.IsValid)
                {
                    if (ap.Name == "*")
                        defaultResult = ap.CanWrite;
                    else if (ap.Name == attributeName)
                        return ap.CanWrite;
                }
            }

            return defaultResult;
        }

        /// <summary>
        /// Default and any other instance with a null or empty flags string have no permissions.
        /// </summary>
        private bool HasPermission(char c) => !String.IsNullOrEmpty(m_str) ? m_str.IndexOf(c) >= 0 : false;

        private string GetAttributeNameFromPropertyName(string propertyName)
            => GetAttributeNameFromPropertyName(m_currentDataObjectClass, propertyName);

        private string GetAttributeNameFromPropertyName(string dataObjectClass, string propertyName)
            => DataObjectFactory.GetAttributeNameFromPropertyName(dataObjectClass, propertyName);

        /// <summary>
        /// Empty pieces from ";;" are dropped. A segment with no entries yields null rather than an
        /// empty list, which every Can* lookup treats as no restriction.
        /// </summary>
        private static IReadOnlyList<AttributePermission> ParseAttributePermissions(string s)
        {
            string[] sa = s.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            int n = sa.Length;

            if (n == 0)
                return null;

            AttributePermission[] aps = new AttributePermission[n];

            for (int i = 0; i < n; ++i)
                aps[i] = new AttributePermission(sa[i]);

            return aps;
        }

        private static IReadOnlyList<RelatedObjectPermission> ParseRelatedObjectPermissions(string s)
        {
            if (String.IsNullOrEmpty(s))
                return null;

            // Commas split related entries before braces are parsed, so a braced attribute list
            // has to use ';' between its entries.
            string[] sa = s.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            int n = sa.Length;

            if (n == 0)
                return null;

            RelatedObjectPermission[] ropa = new RelatedObjectPermission[n];

            for (int i = 0; i < n; ++i)
                ropa[i] = new RelatedObjectPermission(sa[i]);

            return ropa;
        }

        #endregion Internal methods

        #region Internal types

        /// <summary>
        /// One attribute entry: "-pin" denies read and write, "name+" allows both, and a bare
        /// "name" allows read only.
        /// </summary>
        private struct AttributePermission
        {
            public readonly bool CanRead;
            public readonly bool CanWrite;
            public readonly string Name;

            public bool IsValid => Name != null && Name.Length > 0;

            public AttributePermission(string s)
            {
                if (s[0] == '-')
                {
                    s = s.Substring(1);
                    CanRead = false;
                }
                else
                    CanRead = true;

                if (s[s.Length - 1] == '+')
                {
                    s = s.Substring(0, s.Length - 1);
                    CanWrite = true;
                }
                else
                    CanWrite = false;

                Name = s;
            }

            public AttributePermission(string name, bool canRead, bool canWrite)
            {
                Name = name;
                CanRead = canRead;
                CanWrite = canWrite;
            }

            /// <summary>
            /// Writes the same prefix and suffix markers the parser reads, so an entry round-trips.
            /// </summary>
            public override string ToString() => (CanRead ? String.Empty : "-") + Name + (CanWrite ? "+" : String.Empty);
        }

        private struct RelatedObjectPermission
        {
            public readonly IReadOnlyList<AttributePermission> AttributePermissions;
            public readonly bool CanCreate;
            public readonly string Name;

            public bool IsValid => Name != null && Name.Length > 0;

            public RelatedObjectPermission(string str)
            {
                CanCreate = false;
                Name = null;

                int p = str.IndexOf('{');
                // Only a '{' after at least one character opens an attribute block; one at
                // position 0 stays in the name. Trailing '}' characters are trimmed, and the text
                // before the brace holds the name and '+'.
                if (p > 0)
                {
                    AttributePermissions = ParseAttributePermissions(str.Substring(p + 1).TrimEnd('}'));
                    str = str.Substring(0, p);
                }
                else
                    AttributePermissions = null;

                // A one-character string is taken as the name unchanged, so "+" alone names a
                // class "+" without create rights. Longer strings drop one trailing '+' to grant
                // create.
                if (str.Length <= 1)
                {
                    CanCreate = false;
                    Name = str;
                }
                else
                {
                    if (str[str.Length - 1] == '+')
                    {
                        Name = str.Substring(0, str.Length - 1);
                        CanCreate = true;
                    }
                    else
                        Name = str;
                }
            }

            /// <summary>
            /// Writes the name, '+' when creatable, then the valid attribute entries in braces
            /// joined by ';', omitting the braces when none are valid.
            /// </summary>
            public override string ToString()
            {
                string resultString = Name;

                if (CanCreate)
                    resultString += '+';

                if (AttributePermissions != null && AttributePermissions.Count > 0)
                {
                    int count = 0;

                    for (int i = 0, n = AttributePermissions.Count; i < n; ++i)
                    {
                        AttributePermission ap = AttributePermissions[i];
                        if (ap.IsValid)
                        {
                            if (count > 0)
                                resultString += ';';
                            else
                                resultString += '{';

                            resultString += AttributePermissions[i].ToString();

                            count++;
                        }
                    }

                    if (count > 0)
                        resultString += '}';
                }

                return resultString;
            }
        }

        #endregion Internal types
    }
}
