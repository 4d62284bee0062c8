/*
 * Wraps a data-search response as a read-only list of items. Each item pairs a response entry with
 * the context, so it can build a DataObjectReference when asked. Empty is a shared instance with
 * no items, and only it uses the private constructor.
 */
using System;
using JetBrains.Annotations;
using System.Collections;
using System.Collections.Generic;
using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.Schema.Core;
using SchemaDataSearchResponse = Welnolin.LanbeNo.Schema.Core.DataSearchResponse;
using SchemaEntry = Welnolin.LanbeNo.Schema.Core.DataSearchResponse.Entry;

namespace Welnolin.LanbeNo.Core
{
    public sealed class SearchResult : IReadOnlyList<SearchResult.ResultItem>
    {
        public static readonly SearchResult Empty = new SearchResult();
        private readonly bool m_hasMore;
        private readonly IReadOnlyList<ResultItem> m_Items;

        public ResultItem this[int index] => m_Items[index];
        public int Count => m_Items.Count;
        public bool HasMore => m_hasMore;

        private SearchResult()
        {
            m_Items = Welnolin.Empty<ResultItem>.ReadOnlyList;
        }
        internal SearchResult([NotNull] WPContext cx, [NotNull] SchemaDataSearchResponse response)
        {
            Constraints.NotNull(cx, nameof(cx));
            Constraints.NotNull(response, nameof(response));

            var entries = response.Entries;
            // Null or empty entries give an empty list and leave HasMore false even when the
            // response sets it; zero entries with HasMore true yield Count 0 and HasMore false.
            if (entries == null || entries.Length == 0)
            {
                m_Items = Welnolin.Empty<ResultItem>.ReadOnlyList;
            }
            else
            {
                m_hasMore = response.HasMore;
                var items = new ResultItem[entries.Length];
                for (int i = 0, n = entries.Length; i < n; i++)
                    items[i] = new ResultItem(cx, entries[i]);
                m_Items = items;
            }
        }

        /// <summary>
        /// Enumeration and indexing both go straight to the backing array or empty list.
        /// </summary>
        public IEnumerator<ResultItem> GetEnumerator() => m_Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => m_Items.GetEnumerator();

        public sealed class ResultItem
        {
            private readonly WPContext m_Context;
            private readonly SchemaEntry m_Entry;

            public DataObjectReference DataObjectReference
            {
                get
                {
                    // A new reference is built on every read, and it is null when the entry's
                    // class or id is null or empty.
                    var entry = m_Entry;
                    var classname = entry.ObjectClass;
                    var id = entry.ObjectId;
                    if (String.IsNullOrEmpty(classname) || String.IsNullOrEmpty(id))
                        return null;
                    return new DataObjectReference(m_Context, classname, id, null, default(DataObjectContext));
                }
            }
            [Obsolete("use DataObjectReference.CommonName instead")]
            public string CommonName => m_Entry.CommonName;
            public bool HavePrimaryPhoneNumber => !String.IsNullOrEmpty(PrimaryPhoneNumber);
            public string PrimaryPhoneNumber => m_Entry.PrimaryPhoneNumber;

            internal ResultItem([NotNull] WPContext cx, [NotNull] SchemaEntry entry)
            {
                Constraints.NotNull(cx, nameof(cx));
                Constraints.NotNull(entry, nameof(entry));

                m_Context = cx;
                m_Entry = entry;
            }

            /// <summary>
            /// Falls back from the entry's common name to the reference's text, then to an empty
            /// string when both are null.
            /// </summary>
            public override string ToString() => m_Entry.CommonName ?? DataObjectReference?.ToString() ?? "";
        }
    }
}
