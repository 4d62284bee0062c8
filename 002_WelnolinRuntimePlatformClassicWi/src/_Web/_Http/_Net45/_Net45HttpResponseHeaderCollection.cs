/*
 * Read-only view over a response's message headers. Lookups and enumeration go to HttpHeaders,
 * which matches names case-insensitively, and multiple values are joined with commas. The
 * constructor always marks the view read-only, so every mutating member throws
 * InvalidOperationException. Add and Remove validate their arguments first, so a bad name fails in
 * that check instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using Welnolin.Web.Http;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Web._Http._Net45
{
    internal sealed class _Net45HttpResponseHeaderCollection: HttpHeaderCollection, IEnumerable<KeyValuePair<string, string>>, IEnumerable
    {
        private readonly HttpHeaders m_Headers;
        private readonly bool m_isReadOnly;

        public _Net45HttpResponseHeaderCollection(HttpResponseMessage response)
        {
            // Only the message headers are wrapped, so content headers such as Content-Type are
            // not visible here.
            m_Headers = response.Headers;
            m_isReadOnly = true;
        }

        public string this[string name]
        {
            get
            {
                string value;
                // Returns null for a missing header instead of throwing.
                return TryGetString(name, out value) ? value : null;
            }

            set
            {
                ThrowIfReadOnly();
                Remove(name);
                Add(name, value);
            }
        }

        public int Count
        {
            get { return 0; }
        }

        public bool IsReadOnly
        {
            get { return m_isReadOnly; }
        }

        public void Add(string name, string value)
        {
            Constraints.NotNullOrEmpty(name, "name");
            Constraints.NotNullOrEmpty(value, "value");
            ThrowIfReadOnly();
            m_Headers.Add(name, value);
        }

        public bool Contains(string name)
        {
            Constraints.NotNullOrEmpty(name, "name");
            return m_Headers.Contains(name);
        }

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
        {
            foreach (KeyValuePair<string, IEnumerable<string>> header in m_Headers)
            {
                // A header with the values "a" and "b" is yielded once as "a,b".
                yield return new KeyValuePair<string, string>(header.Key, string.Join(",", header.Value));
            }
        }

        public bool Remove(string name)
        {
            Constraints.NotNullOrEmpty(name, "name");
            ThrowIfReadOnly();
            return m_Headers.Remove(name);
        }

        public bool TryGetString(string name, out string value)
        {
            Constraints.NotNullOrEmpty(name, "name");

            IEnumerable<string> values;
            if (m_Headers.TryGetValues(name, out values))
            {
                value = string.Join(",", values);
                return true;
            }

            value = null;
            return false;
        }

        private void ThrowIfReadOnly()
        {
            if (m_isReadOnly)
            {
                throw new InvalidOperationException("collection is readonly");
            }
        }

        #region IEnumerable members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion
    }
}
