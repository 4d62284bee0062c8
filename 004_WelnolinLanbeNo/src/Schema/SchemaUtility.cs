/*
 * Flattens data attributes into a dictionary keyed by attribute name, where each value is a string
 * array holding the attribute's type name followed by its values.
 */
using Welnolin.LanbeNo.DataObjects;
using System.Collections.Generic;

namespace Welnolin.LanbeNo.Schema
{
    static class SchemaUtility
    {
        #region Methods

        public static Dictionary<string, string[]> CreateDictionary(IReadOnlyList<DataAttribute> attributes)
        {
            Constraints.NotNull(attributes, "attributes");

            var results = new Dictionary<string, string[]>();

            for (int i = 0, n = attributes.Count; i < n; i++)
            {
                var a = attributes[i];
                // Slot 0 holds the type and slots 1 to Count hold values, so an array attribute
                // with 3 values gives a 4-element array.
                var s = new string[a.Count + 1];

                s[0] = a.Type.ToString();

                if (a.IsArray == false)
                {
                    // A non-array attribute fills only slot 1 from its first value.
                    s[1] = a.GetString(0);
                }
                else
                {
                    for (int j = 1, m = a.Count; j <= m; j++)
                    {
                        s[j] = a.GetString(j - 1);
                    }
                }

                // Add throws on a duplicate name, so attribute names must be unique within the
                // list.
                results.Add(a.Name, s);
            }

            return results;
        }

        #endregion Methods
    }
}
