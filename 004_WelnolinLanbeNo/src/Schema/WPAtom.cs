/*
 * Base for request, response and notification messages, with a two-way registry between concrete
 * message types and their wire names. The static constructor walks AtomTypes once and derives each
 * name from the class name, so AtomName and TryGetAtomType need no manual registration. A request
 * is tied to its response type through its generic parameter, and each response carries an
 * optional ErrorInfo.
 */
using Welnolin.LanbeNo.Schema.Sessions;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;

namespace Welnolin.LanbeNo.Schema
{
    [DataContract]
    abstract class WPAtom
    {
        #region Fields

        /// <summary>
        /// Wire name to type, read by TryGetAtomType.
        /// </summary>
        private static readonly IDictionary<string, Type> ms_NameTypeMap;

        /// <summary>
        /// Type to wire name, read by AtomName.
        /// </summary>
        private static readonly IDictionary<Type, string> ms_TypeNameMap;

        #endregion Fields

        #region Constructors

        static WPAtom()
        {
            ms_NameTypeMap = new Dictionary<string, Type>();
            ms_TypeNameMap = new Dictionary<Type, string>();

            var types = AtomTypes;
            var sb = new StringBuilder();

            for (int i = 0, n = types.Count; i < n; i++)
            {
                var t = types[i];
                var s = GetAtomName(t, sb);

                // Two types yielding the same name make Add throw, which fails the static
                // constructor and with it every later use of WPAtom; for example "FooRequest" and
                // "FooNotification" would both yield "foo".
                ms_NameTypeMap.Add(s, t);
                ms_TypeNameMap.Add(t, s);
            }
        }

        #endregion Constructors

        #region Properties

        public static IReadOnlyList<Type> AtomTypes
        {
            // Calls the helper on every get; the registry is built from it only once.
            get { return Utility2.GetConcreteClassesInheriting<WPAtom>(WPUtility.CurrentAssembly); }
        }

        public string AtomName
        {
            // Throws if the runtime type was not registered by the static constructor.
            get { return ms_TypeNameMap[GetType()]; }
        }

        #endregion Properties

        #region Methods

        public static bool TryGetAtomType(string name, out Type type)
        {
            return ms_NameTypeMap.TryGetValue(name, out type);
        }

        private static string GetAtomName(Type type, StringBuilder sb)
        {
            Constraints.NotNull(type, "type");

            // Clears the builder so the one StringBuilder from the constructor can be reused for
            // every type.
            sb.Length = 0;

            string n = type.Name;
            int m = n.Length;

            // The suffix is only excluded from the copy loop, so "SessionStartRequest" is read as
            // "SessionStart".
            if (n.EndsWith("Request"))
            {
                m -= "Request".Length;
            }
            else if (n.EndsWith("Notification"))
            {
                m -= "Notification".Length;
            }

            for (int i = 0; i < m; i++)
            {
                char c = n[i];

                if (i == 0)
                {
                    c = char.ToLower(c);
                }
                else if (char.IsUpper(c))
                {
                    // A hyphen precedes an upper-case letter unless it sits inside a run of
                    // capitals, so "SessionStart" becomes "session-start" and "WPWallboard"
                    // becomes "wp-wallboard".
                    if (char.IsUpper(n[i - 1]) == false || char.IsUpper(n[i + 1]) == false) { sb.Append('-'); }

                    c = char.ToLower(c);
                }

                sb.Append(c);
            }

            return sb.ToString();
        }

        #endregion Methods
    }

    [DataContract]
    abstract class WPRequest : WPAtom
    {
        #region Constructors

        protected WPRequest() { }

        #endregion Constructors
    }

    /// <summary>
    /// The type parameter links a request to its response type; it adds no members.
    /// </summary>
    [DataContract]
    abstract class WPRequest<T> : WPRequest where T : WPResponse
    {
        #region Constructors

        protected WPRequest() { }

        #endregion Constructors
    }

    [DataContract]
    abstract class WPResponse : WPAtom
    {
        #region Fields

        /// <summary>
        /// The error information for this request.  If no error occurred, this will be null.
        /// </summary>
        [DataMember]
        public ErrorInfo Error;

        #endregion Fields

        #region Constructors

        protected WPResponse() { }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Indicates if the request resulted in an error or not.
        /// </summary>
        public bool HaveError { get { return Error != null; } }

        #endregion Properties
    }

    [DataContract]
    abstract class WPNotification : WPAtom
    {
        #region Constructors

        protected WPNotification() { }

        #endregion Constructors
    }
}
