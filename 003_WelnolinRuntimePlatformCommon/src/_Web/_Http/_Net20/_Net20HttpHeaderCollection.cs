using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using Welnolin.Web.Http;

namespace Welnolin.Runtime.Platform.Common._Web._Http._Net20
{
    /// <summary>
    /// Wraps a WebHeaderCollection: names ignore case and a missing name reads as null. A
    /// response's headers are read-only.
    /// </summary>
    internal sealed class _Net20HttpHeaderCollection : HttpHeaderCollection
    {
        private readonly WebHeaderCollection m_Headers;
        private readonly bool m_isReadOnly;

        public _Net20HttpHeaderCollection(WebHeaderCollection headers, bool isReadOnly)
        {
            m_Headers = headers;
            m_isReadOnly = isReadOnly;
        }

        public string this[string name]
        {
            get
            {
                Constraints.NotNullOrEmpty(name, "name");
                // WebHeaderCollection gives null for a name it does not hold, so a missing header
                // reads as null instead of throwing.
                return m_Headers[name];
            }
            set
            {
                Constraints.NotNullOrEmpty(name, "name");
                // The name is checked before the read-only state, so an empty name fails the
                // argument check even on a response's headers.
                ThrowIfReadOnly();
                // Assigning replaces every value held under the name, while Add appends another
                // value.
                m_Headers[name] = value;
            }
        }

        public int Count
        {
            get { return m_Headers.Count; }
        }

        public bool IsReadOnly
        {
            get { return m_isReadOnly; }
        }

        public void Add(string name, string value)
        {
            Constraints.NotNullOrEmpty(name, "name");
            ThrowIfReadOnly();
            m_Headers.Add(name, value);
        }

        public bool Contains(string name)
        {
            Constraints.NotNullOrEmpty(name, "name");
            // Presence is judged by a non-null value, the same test Remove and TryGetString use.
            return m_Headers[name] != null;
        }

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
        {
            // Each name is yielded once; several values under one name come back joined in one
            // string.
            foreach (string name in m_Headers.AllKeys)
                yield return new KeyValuePair<string, string>(name, m_Headers[name]);
        }

        public bool Remove(string name)
        {
            Constraints.NotNullOrEmpty(name, "name");
            ThrowIfReadOnly();

            // A missing name returns false without calling Remove, so the caller learns whether
            // anything was removed.
            if (m_Headers[name] == null)
                return false;

            m_Headers.Remove(name);
            return true;
        }

        public bool TryGetString(string name, out string value)
        {
            Constraints.NotNullOrEmpty(name, "name");
            value = m_Headers[name];
            return value != null;
        }

        private void ThrowIfReadOnly()
        {
            if (m_isReadOnly)
                throw new InvalidOperationException("collection is readonly");
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
