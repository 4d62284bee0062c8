using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Welnolin.LanbeNo
{
    /// <summary>
    /// A collection of <see cref="WPToken" /> objects.
    /// </summary>
    [DebuggerDisplay("Count={Count}")]
    public sealed class WPTokenCollection : IReadOnlyList<WPToken>
    {
        /// <summary>
        /// Shared instance with no tokens, for callers that have none to report.
        /// </summary>
        internal static readonly WPTokenCollection Empty = new WPTokenCollection(Welnolin.Empty<WPToken>.ReadOnlyList);

        private readonly IReadOnlyList<WPToken> m_List;

        /// <summary>
        /// Gets the item at the specified index.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <returns>The item at the specified index.</returns>
        public WPToken this[int index] { get { return m_List[index]; } }

        /// <summary>
        /// Gets the number of items in the collection.
        /// </summary>
        /// <value>The number of items in the collection</value>
        public int Count { get { return m_List.Count; } }

        /// <summary>
        /// The constructor copies the tokens into a new list, so later changes to the caller's list
        /// do not show up here.
        /// </summary>
        internal WPTokenCollection(IReadOnlyList<WPToken> tokens)
        {
            Constraints.NotNull(tokens, nameof(tokens));
            m_List = new List<WPToken>(tokens);
        }

        /// <summary>
        /// Strings that WPToken.TryParse rejects are dropped without error, so Count can be smaller
        /// than tokens.Count.
        /// </summary>
        internal WPTokenCollection(IReadOnlyList<string> tokens)
        {
            Constraints.NotNull(tokens, nameof(tokens));
            var list = new List<WPToken>(tokens.Count);
            for (int i = 0, iC = tokens.Count; i < iC; i++)
            {
                WPToken t;
                if (WPToken.TryParse(tokens[i], out t))
                    list.Add(t);
            }
            m_List = list;
        }

        /// <summary>
        /// Determines whether the specified token is in the collection.
        /// </summary>
        /// <param name="name">The name of the token (case-insensitive).</param>
        /// <returns><c>true</c> if the token is in the collection, otherwise <c>false</c>.</returns>
        public bool Contains(string name)
        {
            // Throws on a null or empty name, unlike GetVersion, which returns -1.
            Constraints.NotNullOrEmpty(name, nameof(name));

            for (int i = 0, iC = m_List.Count; i < iC; i++)
            {
                // Name matching ignores case, so "Foo" and "FOO" count as the same token.
                if (m_List[i].Name.Equals(name, System.StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Determines whether the specified token is in the collection and is equal to, or greater than, the specified version.
        /// </summary>
        /// <param name="name">The name of the token (case-insensitive).</param>
        /// <param name="version">The version number to check.</param>
        /// <returns><c>true</c> if the token is in the collection and the token's version number is equal to, or greater than, the specified version otherwise <c>false</c>.</returns>
        public bool Contains(string name, int version)
        {
            Constraints.NotNullOrEmpty(name, nameof(name));
            for (int i = 0, iC = m_List.Count; i < iC; i++)
            {
                WPToken t = m_List[i];
                // The first token with a matching name decides the result, and any later
                // duplicates are never looked at.
                if (t.Name.Equals(name, System.StringComparison.OrdinalIgnoreCase))
                    return t.Version >= version;
            }
            return false;
        }

        /// <summary>
        /// Gets the enumerator.
        /// </summary>
        /// <returns>The enumerator.</returns>
        public IEnumerator<WPToken> GetEnumerator() { return m_List.GetEnumerator(); }

        /// <summary>
        /// Gets the version number of a token.
        /// </summary>
        /// <param name="name">The name of the token. This comparison is case-insensitive.</param>
        /// <returns>If the token is found, the version number; otherwise <c>-1</c>.</returns>
        public int GetVersion(string name)
        {
            // A null or empty name returns -1 instead of throwing, so it reads the same as "not
            // found".
            if (string.IsNullOrEmpty(name))
                return -1;
            // If a name appears more than once, the version of the first match is returned.
            for (int i = 0, iC = m_List.Count; i < iC; i++)
            {
                WPToken t = m_List[i];
                if (t.Name.Equals(name, System.StringComparison.OrdinalIgnoreCase))
                    return t.Version;
            }
            return -1;
        }

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>An enumerator that can be used to iterate through the collection.</returns>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { throw new System.NotSupportedException(); }
    }
}
