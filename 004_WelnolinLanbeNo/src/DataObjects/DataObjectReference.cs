/*
 * Identifies a data object by class and id, with an optional common name and the DataObjectContext
 * used to fetch it. Equality, ordering and ToString use only class and id. ResolveAsync turns the
 * reference into the object by querying the core, or returns the instance itself when the
 * reference already is a DataObject.
 */
using System;
using System.Threading.Tasks;

using Welnolin.LanbeNo.WellKnown;

namespace Welnolin.LanbeNo.DataObjects
{
    [TODO("support CommonName from pure DataObjectReference strings")]
    public class DataObjectReference : IEquatable<DataObjectReference>, IComparable
    {
        private readonly WPContext m_Context;
        protected readonly DataObjectContext p_context;
        private readonly string m_objectClass;
        private string m_objectId;
        private string m_commonName;

        public virtual string CommonName
        {
            get => m_commonName;
            set => m_commonName = value;
        }

        internal WPContext Context => m_Context;

        public string ObjectClass => m_objectClass;

        public string ObjectId
        {
            get => m_objectId;
            // The id may be assigned only while empty, so a reference created without one can
            // receive it once. Any later assignment throws, even with the same value.
            internal set
            {
                if (!String.IsNullOrEmpty(m_objectId))
                    throw new InvalidOperationException("cannot change the object id");

                m_objectId = value;
            }
        }

        internal DataObjectReference(WPContext cx, string @class, DataObjectContext _cx = default)
        {
            Constraints.NotNull(cx, nameof(cx));
            Constraints.NotNullOrEmpty(@class, nameof(@class));

            m_Context = cx;
            m_objectClass = @class;
            p_context = _cx;
        }

        internal DataObjectReference(WPContext cx, string @class, string id, string cn = null, 
            DataObjectContext _cx = default)
        {
            Constraints.NotNull(cx, nameof(cx));
            Constraints.NotNullOrEmpty(@class, nameof(@class));
            Constraints.NotNullOrEmpty(id, nameof(id));

            m_Context = cx;
            m_objectClass = @class;
            m_objectId = id;
            m_commonName = cn;
            p_context = _cx;
        }

        public bool Equals(DataObjectReference other)
        {
            Constraints.NotNull(other, nameof(other));

            // Common name and contexts are ignored, so "contact|42" with and without a common name
            // compare equal; other must not be null.
            return m_objectClass == other.m_objectClass && m_objectId == other.m_objectId;
        }

        public async Task<DataObject> ResolveAsync()
        {
            if (this is DataObject dataObject)
                return dataObject;
            else
            {
                var o = await Context.Core.QueryDataObjectAsync(this, p_context);
                // A query whose result is false returns null.
                return o.Result ? o.Value : null;
            }
        }

        public async Task<DataObject> ResolveAsync(DataObjectContext cx)
        {
            if (this is DataObject dataObject)
                return dataObject;
            else
            {
                var o = await Context.Core.QueryDataObjectAsync(this, cx);
                return o.Result ? o.Value : null;
            }
        }

        /// <summary>
        /// The common name is left out, and an unset id gives "class|", which TryParse rejects.
        /// </summary>
        public sealed override string ToString() => m_objectClass + '|' + m_objectId;

        public static bool TryParse(WPContext cx, string value, out DataObjectReference reference,
            DataObjectContext _cx = default)
        {
            Constraints.NotNull(cx, nameof(cx));

            reference = null;

            if (String.IsNullOrEmpty(value))
                return false;

            int p = value.IndexOf('|');

            if (p < 0)
                return false;

            string dataObjectClass = value.Substring(0, p);
            string dataObjectId = value.Substring(p + 1);

            if (dataObjectClass.Length == 0 || dataObjectId.Length == 0)
                return false;

            // This allows "class|id|cn" and "class|id|"

            string dataObjectCommonName = null;

            // Examples: "contact|42" gives id 42 and no common name, "contact|42|Main" adds common
            // name Main, and "contact|42|" gives an empty common name. "contact||x", "|42" and
            // "contact|" fail. Everything after the second '|' becomes the common name, further
            // bars included.
            if ((p = dataObjectId.IndexOf('|')) == 0)
                return false;

            if (p > 0)
            {
                dataObjectCommonName = dataObjectId.Substring(p + 1);
                dataObjectId = dataObjectId.Substring(0, p);
            }

            reference = new DataObjectReference(cx, dataObjectClass, dataObjectId, dataObjectCommonName, _cx);

            return true;
        }

        [TODO]
        int IComparable.CompareTo(object obj)
        {
            var other = obj as DataObjectReference;
            Constraints.NotNull(other, nameof(obj));

            // Orders ordinally by class, then by id; obj must be a non-null DataObjectReference.
            int c = String.CompareOrdinal(m_objectClass, other.m_objectClass);
            return c != 0 ? c : String.CompareOrdinal(m_objectId, other.m_objectId);
        }
    }
}
