/*
 * Represents a name/version token such as "name/3", parsed from strings and printed back. Nested
 * attribute classes carry the same name and version pair for marking data objects, modules,
 * objects and the protocol. TryParse splits the text at its first slash, and Convert runs TryParse
 * over a list, keeping only the tokens that parse.
 */
using System;
using System.Collections.Generic;

namespace Welnolin.LanbeNo
{
    public struct WPToken
    {
        public abstract class Attribute : System.Attribute
        {
            public readonly string Name;
            public readonly int Version;

            internal Attribute(string name, int version)
            {
                Constraints.NotNullOrEmpty(name, "name");
                // Attribute versions must be zero or more; the WPToken constructor does not check
                // its version.
                Constraints.ZeroOrGreater(version, "version");

                Name = name;
                Version = version;
            }

            public override string ToString()
            {
                return Name + "/" + Version.ToString();
            }
        }

        [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
        public sealed class DataObjectAttribute : Attribute
        {
            public DataObjectAttribute(string name, int version) : base(name, version)
            {
            }
        }

        [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
        public sealed class ModuleAttribute : Attribute
        {
            public ModuleAttribute(string name, int version) : base(name, version)
            {
            }
        }

        [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
        public sealed class ObjectAttribute : Attribute
        {
            public ObjectAttribute(string name, int version) : base(name, version)
            {
            }
        }

        [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
        public sealed class ProtocolAttribute : Attribute
        {
            /// <summary>
            /// Protocol attributes always use the fixed name "protocol".
            /// </summary>
            public ProtocolAttribute(int version) : base("protocol", version)
            {
            }
        }

        public static class CallVersion
        {
            /// <summary>
            /// Versions are plain integers, so 3.5 is held as 35.
            /// </summary>
            public const int v3_5 = 35;
        }

        public readonly string Name;

        public readonly int Version;

        internal WPToken(string name, int version)
        {
            Constraints.NotNullOrEmpty(name, "name");

            Name = name;
            Version = version;
        }

        public override string ToString()
        {
            // Versions of one or below print as the bare name, so parsed "x" and "x/1" both print
            // "x".
            if (Version <= 1)
                return Name;


            return Name + "/" + Version.ToString();
        }



        internal static IReadOnlyList<WPToken> Convert(IReadOnlyList<String> tokens)
        {
            // Null or empty input returns a shared empty list rather than allocating a new one.
            if ((tokens == null) || (tokens.Count == 0))
                return Empty<WPToken>.ReadOnlyList;


            var Replist = new List<WPToken>();
            for (int i = 0, imax = tokens.Count; i < imax; i++)
            {
                // Strings that fail to parse are dropped, so the result can be shorter than the
                // input.
                if (WPToken.TryParse(tokens[i], out WPToken v))
                    Replist.Add(v);
            }

            return Replist;
        }

        internal static bool TryParse(string text, out WPToken token)
        {
            if (string.IsNullOrEmpty(text))
            {
                token = default(WPToken);
                return false;
            }

            string rname;
            int rversion;

            int w = text.IndexOf('/');
            // w > 0 needs a non-empty name before the slash; a leading slash, as in "/2", falls to
            // the else branch, making "/2" the name with version 1.
            if (w > 0)
            {
                rname = text.Substring(0, w);

                // The text after the slash must parse as an int: "a/" and "a/x" fail, while "a/-2"
                // yields version -2.
                if (int.TryParse(text.Substring(w + 1), out rversion) == false)
                {
                    token = default(WPToken);
                    return false;
                }
            }
            else
            {
                rname = text;
                // No slash means version 1, which ToString leaves out.
                rversion = 1;
            }

            token = new WPToken(rname, rversion);
            return true;
        }
    }
}
