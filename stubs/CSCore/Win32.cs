// Stands in for CSCore.Win32 (CSCore's COM property store types).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CSCore.Win32
{
    public struct PropertyKey
    {
        public Guid ID;
        public int PropertyID;

        public PropertyKey(Guid id, int propertyID)
        {
            ID = id;
            PropertyID = propertyID;
        }

        public override string ToString() => $"{ID} {PropertyID}";
    }

    public struct PropertyVariant
    {
        private readonly object m_value;

        public PropertyVariant(object value)
        {
            m_value = value;
        }

        /// <summary>
        /// Here the type is read from the CLR type of the stored value, and anything unlisted
        /// reports VT_BLOB. In CSCore it is the variant's own type tag.
        /// </summary>
        public VarEnum DataType
        {
            get
            {
                switch (m_value)
                {
                    case null: return VarEnum.VT_EMPTY;
                    case string _: return VarEnum.VT_LPWSTR;
                    case int _: return VarEnum.VT_I4;
                    case uint _: return VarEnum.VT_UI4;
                    case bool _: return VarEnum.VT_BOOL;
                    case Guid _: return VarEnum.VT_CLSID;
                    default: return VarEnum.VT_BLOB;
                }
            }
        }

        public object GetValue() => m_value;
    }

    /// <summary>
    /// The properties of one device, read-only.
    /// </summary>
    public class PropertyStore : IEnumerable<KeyValuePair<PropertyKey, PropertyVariant>>, IDisposable
    {
        private readonly List<KeyValuePair<PropertyKey, PropertyVariant>> m_Values;
        private bool m_disposed;

        internal PropertyStore(IEnumerable<KeyValuePair<PropertyKey, PropertyVariant>> values)
        {
            m_Values = new List<KeyValuePair<PropertyKey, PropertyVariant>>(values);
        }

        public int Count => m_Values.Count;

        public PropertyVariant GetValue(PropertyKey key)
        {
            if (m_disposed)
                throw new ObjectDisposedException(nameof(PropertyStore));

            foreach (var pair in m_Values)
                if (pair.Key.ID == key.ID && pair.Key.PropertyID == key.PropertyID)
                    return pair.Value;
            return new PropertyVariant(null);
        }

        public IEnumerator<KeyValuePair<PropertyKey, PropertyVariant>> GetEnumerator() => m_Values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose() => m_disposed = true;
    }
}
