/*
 * Holds request headers in a plain dictionary until _Net45HttpUtility.PrepareHeaders copies them
 * into the outgoing message. Keys use the default case-sensitive comparer, so "Accept" and
 * "accept" are separate entries, and both are copied.
 */
using System.Collections;
using System.Collections.Generic;
using Welnolin.Web.Http;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Web._Http._Net45
{
    internal sealed class _Net45HttpRequestHeaderCollection: HttpHeaderCollection, IEnumerable<KeyValuePair<string, string>>, IEnumerable
    {
        private readonly IDictionary<string, string> m_Dictionary;

        public _Net45HttpRequestHeaderCollection()
        {
            m_Dictionary = new Dictionary<string, string>();
        }

        public string this[string name]
        {
            get
            {
                Constraints.NotNullOrEmpty(name, "name");
                // Throws KeyNotFoundException for a missing name, unlike the response collection,
                // which returns null.
                return m_Dictionary[name];
            }
            set
            {
                Constraints.NotNullOrEmpty(name, "name");
                // Overwrites an existing value, whereas Add throws ArgumentException for a
                // duplicate name.
                m_Dictionary[name] = value;
            }
        }

        public int Count
        {
            get { return m_Dictionary.Count; }
        }

        public bool IsReadOnly
        {
            // Always false for a Dictionary.
            get { return m_Dictionary.IsReadOnly; }
        }

        public void Add(string name, string value)
        {
            Constraints.NotNullOrEmpty(name, "name");
            m_Dictionary.Add(name, value);
        }

        public bool Contains(string name)
        {
            Constraints.NotNullOrEmpty(name, "name");
            return m_Dictionary.ContainsKey(name);
        }

        #region IEnumerable<T> members

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
        {
            return m_Dictionary.GetEnumerator();
        }

        #endregion

        public bool Remove(string name)
        {
            Constraints.NotNullOrEmpty(name, "name");
            return m_Dictionary.Remove(name);
        }

        public bool TryGetString(string name, out string value)
        {
            Constraints.NotNullOrEmpty(name, "name");
            return m_Dictionary.TryGetValue(name, out value);
        }

        #region IEnumerable members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return m_Dictionary.GetEnumerator();
        }

        #endregion
    }
}
