/*
 * Name-keyed header store, readable by indexer or TryGetString and enumerable as name-value pairs,
 * with an IsReadOnly flag.
 */
using System.Collections.Generic;

namespace Welnolin.Web.Http
{
    public interface HttpHeaderCollection : IEnumerable<KeyValuePair<string, string>>
    {
        string this[string name] { get; set; }

        int Count { get; }
        bool IsReadOnly { get; }

        void Add(string name, string value);
        bool Contains(string name);
        bool Remove(string name);

        bool TryGetString(string name, out string value);
    }
}
