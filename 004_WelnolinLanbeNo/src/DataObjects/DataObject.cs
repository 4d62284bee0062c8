/*
 * Holds one data object as a list of named, typed attributes, with permissions read from its
 * "__acl" attribute and change notifications for attributes and properties. Reads use whatever
 * attribute list is current, with no lock. Every write takes a lock, copies the list, edits the
 * copy and installs it as the new current list, then raises events after the lock is released.
 * Local edits stay pending until UpdateAsync succeeds. Server data enters through the static
 * CreateObject methods, or through UpdateAttributes, which merges incoming attributes without
 * checking update permissions and clears the pending state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace Welnolin.LanbeNo.DataObjects
{
    /// <summary>
    /// Equality of class and id decides ordering, but each constructed instance still gets its own
    /// InstanceId, so two instances can describe the same stored object.
    /// </summary>
    [TODO("seperate '__acl' better")]
    [TODO("thread safety?")]
    [TODO("date created utc property, date last updated utc property")]
    public class DataObject :
        DataObjectReference,
        IReadOnlyList<DataAttribute>,
        IComparable<DataObject>,
        IComparable,
        INotifyPropertyChanged,
        IDisposable
    {
        #region Events

        /// <summary>
        /// Raised only by UpdateAttributes, after the lock is released, when "__acl" is among the
        /// changed names. A local SetAttributeString on "__acl" does not rebuild ACL.
        /// </summary>
        public event EventHandler<DataObjectPermissionsChangedEventArgs> ACLChanged;

        /// <summary>
        /// Raised once per changed attribute name, after the mutable region is left, so handlers
        /// can read the new values.
        /// </summary>
        public event PropertyChangedEventHandler AttributeChanged;

        /// <summary>
        /// Carries IsModified, IsMonitored, CommonName and any names the subclass maps through
        /// AttributeToPropertyMap.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Constants

        /// <summary>
        /// Round-trip DateTime format specifier, so a formatted value parses back to the same
        /// instant and kind.
        /// </summary>
        internal const string DateTimeFormat = "o";

        #endregion

        #region Constructors

        /// <summary>
        /// Starts an object with no attributes and default permissions. The shared counter is
        /// incremented atomically, so instances built on different threads still get distinct
        /// InstanceId values starting at 1.
        /// </summary>
        internal DataObject(WPContext cx, DataObjectContext _cx, string @class) :
            base(cx, @class, _cx)
        {
            m_Attributes = Empty<DataAttribute>.ReadOnlyList;
            m_acl = new DataObjectPermissions(@class, true, false, true);

            InstanceId = Interlocked.Increment(ref ms_instanceIdCounter);
        }

        /// <summary>
        /// Adopts the given list as the current list without copying it. m_Attributes must be
        /// assigned before GetStringSafe runs, because IndexOf scans it. A missing "__acl" yields
        /// "", which takes the null-string permissions branch.
        /// </summary>
        internal DataObject(WPContext cx, DataObjectContext _cx, string @class, string id, IReadOnlyList<DataAttribute> attributes) :
            base(cx, @class, id, null, _cx)
        {
            Constraints.NotNull(attributes, "attributes");

            m_Attributes = attributes;
            InstanceId = Interlocked.Increment(ref ms_instanceIdCounter);

            var aclString = GetStringSafe("__acl");
            m_acl = string.IsNullOrEmpty(aclString)
                  ? new DataObjectPermissions(@class, (string)null)
                  : new DataObjectPermissions(@class, aclString);
        }

        /// <summary>
        /// Dispose(false) does nothing in this class, so the finalizer only matters to subclasses
        /// that override Dispose.
        /// </summary>
        ~DataObject()
        {
            Dispose(false);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Reads the current list; after an edit that list is a new copy, so indexes taken earlier
        /// may point elsewhere.
        /// </summary>
        public DataAttribute this[int index] => m_Attributes[index];

        public DataObjectPermissions ACL => m_acl;

        /// <summary>
        /// Subclasses map attribute names to property names, so a changed attribute also raises
        /// PropertyChanged for its property.
        /// </summary>
        protected virtual IReadOnlyDictionary<string, string> AttributeToPropertyMap =>
            Empty<string, string>.ReadOnlyDictionary;

        /// <summary>
        /// The getter yields "" when "cn" is absent. The setter checks update permissions and
        /// rejects null.
        /// </summary>
        public sealed override string CommonName
        {
            get => GetStringSafe(CommonAttributes.CommonName);
            set => SetAttributeString(CommonAttributes.CommonName, value);
        }

        public int Count => m_Attributes.Count;
        
        /// <summary>
        /// Gets the attribute context for this object and is a read only property.
        /// </summary>
        public DataObjectContext DataObjectContext => p_context;

        /// <summary>
        /// True from the first local edit until a successful UpdateAsync with no edits in between,
        /// or until any UpdateAttributes merge.
        /// </summary>
        public bool IsModified => m_List != null;

        /// <summary>
        /// Gets a value indicating whether this object is being monitored for changes in cache.
        /// </summary>    
        public bool IsMonitored
        {
            get => m_isMonitored;
            internal set
            {
                // Raises nothing when the value does not change, so repeated assignments cost no
                // notification.
                if (m_isMonitored == value) return;
                m_isMonitored = value;
                InvokePropertyChanged(nameof(IsMonitored));
            }
        }

        /// <summary>
        /// Gets the attribute template for this instance
        /// </summary>
        public virtual IReadOnlyList<DataAttribute> Template => Empty<DataAttribute>.ReadOnlyList;

        #endregion

        #region Interfaces

        /// <summary>
        /// Enumerates the list current at call time; later edits install a new list and do not
        /// affect a running enumeration.
        /// </summary>
        IEnumerator<DataAttribute> IEnumerable<DataAttribute>.GetEnumerator()
        {
            return m_Attributes.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return m_Attributes.GetEnumerator();
        }

        #region IComparable

        /// <summary>
        /// Null or any non-DataObject compares as -1, so this instance sorts after it.
        /// </summary>
        [TODO]
        int IComparable.CompareTo(object obj)
        {
            var o = obj as DataObject;
            return o != null ? ((IComparable<DataObject>)this).CompareTo(o) : -1;
        }

        [TODO]
        int IComparable<DataObject>.CompareTo(DataObject obj)
        {
            if (obj == null) return 1;
            int i;
            if ((i = ObjectClass.CompareTo(obj.ObjectClass)) != 0) return i;
            if ((i = ObjectId.CompareTo(obj.ObjectId)) != 0) return i;
            return 0;
        }

        #endregion

        /// <summary>
        /// Releases subscribers and suppresses the finalizer, which would otherwise call
        /// Dispose(false) again.
        /// </summary>
        void IDisposable.Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Methods

        public Task<WPResult> DeleteAsync()
        {
            // Throws synchronously, before any task exists, when the ACL forbids deletion.
            CheckDeletePermissions();
            return Context.Core.DeleteDataObjectAsync(this, default(DataObjectContext));
        }

        /// <summary>
        /// A missing name yields a default DataAttribute rather than throwing.
        /// </summary>
        public DataAttribute GetAttribute(string name)
        {
            Constraints.NotNullOrEmpty(name, "name");
            int i;
            return (i = IndexOf(name)) < 0
                ? new DataAttribute()
                : m_Attributes[i];
        }

        public DataAttributeType GetAttributeType(string name)
        {
            Constraints.NotNullOrEmpty(name, "name");
            int i;
            return (i = IndexOf(name)) < 0
                ? DataAttributeType.Unknown
                : m_Attributes[i].Type;
        }

        /// <summary>
        /// Callers must know the attribute exists: a missing name passes -1 to the list indexer.
        /// GetStringSafe and TryGetString handle absence.
        /// </summary>
        public string GetString(string name)
        {
            Constraints.NotNullOrEmpty(name, "name");
            return m_Attributes[IndexOf(name)].GetString(0);
        }

        /// <summary>
        /// Returns the first value, or "" when the attribute is absent.
        /// </summary>
        public string GetStringSafe(string name)
        {
            Constraints.NotNullOrEmpty(name, "name");
            int i;
            return (i = IndexOf(name)) < 0
                ? ""
                : m_Attributes[i].GetString(0);
        }

        public bool HasAttribute(string name)
        {
            Constraints.NotNullOrEmpty(name, "name");
            return IndexOf(name) >= 0;
        }

        [TODO("protected?")]
        public Task<WPOutput<object[]>> InvokeAttributeAsync(string name, params object[] args)
        {
            DataAttribute attribute;
            if (TryGetAttribute(name, out attribute))
            {
                if (attribute.Type != DataAttributeType.Function) throw new InvalidOperationException("attribute is not a function: " + name + " (" + attribute.Type + ")");
                return Context.Core.InvokeDataObjectAsync(this, attribute, args, p_context);
            }
            throw new KeyNotFoundException("attribute not found: " + name);
        }

        public bool RemoveAttribute(string name)
        {
            Constraints.NotNullOrEmpty(name, "name");
            // The lock covers the IndexOf lookup and the copy together, so the index stays valid
            // for the list being edited.
            EnterMutableRegion();
            try
            {
                var index = IndexOf(name);
                if (index < 0) return false;
                // MakeMutable checks update permissions and may throw here; the finally still
                // releases the lock.
                MakeMutable(name).RemoveAt(index);
                m_isModifiedChanged = true;
                // Passing true keeps m_List set, so IsModified stays true until the change is
                // sent.
                MakeImmutable(true);
            }
            finally
            {
                ExitMutableRegion();
            }
            // Raised only after the lock is released, and only when something was removed.
            InvokeAttributeChanged(name);
            return true;
        }

        public void SetAttributeString(string name, string value, DataAttributeType type = DataAttributeType.String)
        {
            Constraints.NotNullOrEmpty(name, "name");
            Constraints.NotNull(value, "value");

            SetAttributeString(name, new string[] { value }, type);
        }

        public void SetAttributeString(string name, string[] values, DataAttributeType type = DataAttributeType.String)
        {
            Constraints.NotNullOrEmpty(name, "name");
            Constraints.NotNull(values, "values");
            // Function attributes come only from the server; they cannot be created locally.
            if (type == DataAttributeType.Function) throw new ArgumentException("not allowed to set attribute as function type", "type");

            EnterMutableRegion();
            try
            {
                var index = IndexOf(name);
                // An identical type and value set returns early. No copy is made,
                // m_isModifiedChanged stays false, and no event is raised. For example, setting
                // "title" to String ["x"] when it already holds exactly that changes nothing.
                if (index >= 0 && m_Attributes[index].Equals(type, values)) return;
                var list = MakeMutable(name);
                var attribute = new DataAttribute(name, values, type);
                m_isModifiedChanged = true;
                // A new name is appended; an existing one is replaced at the same index, so
                // attribute order is kept.
                if (index < 0) list.Add(attribute);
                else list[index] = attribute;
                MakeImmutable(true);
            }
            finally
            {
                ExitMutableRegion();
            }
            InvokeAttributeChanged(name);
        }

        public bool TryGetAttribute(string name, out DataAttribute attribute)
        {
            Constraints.NotNullOrEmpty(name, "name");
            int i;
            if ((i = IndexOf(name)) < 0)
            {
                attribute = new DataAttribute();
                return false;
            }
            attribute = m_Attributes[i];
            return true;
        }

        /// <summary>
        /// Unlike GetStringSafe, absence yields null, which lets callers tell a missing attribute
        /// from an empty value.
        /// </summary>
        public bool TryGetString(string name, out string value)
        {
            Constraints.NotNullOrEmpty(name, "name");
            int i;
            if ((i = IndexOf(name)) < 0)
            {
                value = null;
                return false;
            }
            value = m_Attributes[i].GetString(0);
            return true;
        }

        public async Task<WPResult> UpdateAsync()
        {
            // Without pending local edits nothing is sent and NotModified is returned.
            if (!IsModified)
            {
                return WPResult.NotModified;
            }
            CheckUpdatePermissions(null);
            // Captures the list being sent. If an edit runs during the await, MakeMutable installs
            // a different list, m_List no longer matches, and the object stays modified so the
            // next UpdateAsync sends the newer data.
            var sent = m_List;
            var result = await Context.Core.UpdateDataObjectAsync(this);
            // Pending state is cleared only when the result converts to true.
            if ((bool)result)
            {
                EnterMutableRegion();
                try
                {
                    if (m_List == sent)
                    {
                        m_isModifiedChanged = true;
                        MakeImmutable(false);
                    }
                }
                finally
                {
                    ExitMutableRegion();
                }
            }
            return result;
        }

        /// <summary>
        /// Lets a DataObject be passed wherever a context is expected, using this object as the
        /// point of view.
        /// </summary>
        public static implicit operator DataObjectContext(DataObject @this)
        {
            return DataObjectContext.WithPointOfView((DataObjectReference)@this);
        }

        internal void CopyTo(DataObject obj, bool partial)
        {
            Constraints.NotNull(obj, "obj");
            // Merges this object's current attributes into obj. With partial false, obj also drops
            // any attributes that are not present here.
            obj.UpdateAttributes(m_Attributes, partial);
        }

        /// <summary>
        /// data holds either a single value, which is taken as a String, or a type name followed by
        /// values. For example ["Int32","5"] gives Int32 ["5"], ["abc"] gives String ["abc"], and
        /// ["Bogus","x"] gives Unknown ["x"].
        /// </summary>
        internal static DataAttribute CreateAttribute(string name, string[] data)
        {
            Constraints.NotNullOrEmpty(name, "name");
            // Class and id are carried by the object itself and are never stored as attributes.
            if (name == "__class" || name == "__id") throw new InvalidOperationException("neither '__class' or '__id' may be created this way");
            int d = 1;
            if (data.Length == 1) d = 0;

            string[] values;
            DataAttributeType type;
            if (d == 0)
            {
                values = data;
                type = DataAttributeType.String;
            }
            else
            {
                var str = data[0];
                values = new string[data.Length - 1];
                for (int i = 1, j = data.Length; i < j; i++) values[i - 1] = data[i];
                // A type name that does not parse falls back to Unknown instead of failing.
                if (!Enum.TryParse(str, out type)) type = DataAttributeType.Unknown;
            }
            return new DataAttribute(name, values, type);
        }

        /// <summary>
        /// Turns loosely typed JSON values into [type, value] pairs. A two-element JArray is taken
        /// as is. string maps to "String", bool to "Boolean", and int or long to "Int32". Any other
        /// value, including arrays of another length, is dropped.
        /// </summary>
        internal static DataObject CreateObject(WPContext cx, IReadOnlyDictionary<string, object> dict, bool partial, DataObjectContext _cx)
        {
            var mdict = new Dictionary<string, string[]>(dict.Count);
            foreach (var pair in dict)
            {
                string[] values;
                var array = pair.Value as Newtonsoft.Json.Linq.JArray;
                if (array != null)
                {
                    if (array.Count == 2) values = new[] { array[0].ToString(), array[1].ToString() };
                    else values = null;
                }
                else if (pair.Value is string) values = new string[] { "String", (string)pair.Value };
                else if (pair.Value is bool) values = new string[] { "Boolean", pair.Value.ToString() };
                else if (pair.Value is int || pair.Value is long) values = new string[] { "Int32", pair.Value.ToString() };
                else values = null;
                if (values != null) mdict.Add(pair.Key, values);
            }
            return CreateObject(cx, (IReadOnlyDictionary<string, string[]>)mdict, partial, _cx);
        }

        /// <summary>
        /// Returns null unless both "__class" and "__id" carry non-empty values.
        /// </summary>
        internal static DataObject CreateObject(WPContext cx, IReadOnlyDictionary<string, string[]> dict, bool partial, DataObjectContext _cx)
        {
            Constraints.NotNull(cx, "cx");
            Constraints.NotNull(dict, "dict");

            var list = new List<DataAttribute>();
            string className = null, objectId = null;

            foreach (var pair in dict)
            {
                // Null or empty value arrays are skipped, so CreateAttribute never sees an empty
                // array.
                if (pair.Value == null || pair.Value.Length == 0) continue;
                var key = pair.Key;
                var index = 1;
                // Same shape rule as CreateAttribute: with one element it is the value, otherwise
                // the value follows the type name.
                if (pair.Value.Length == 1) index = 0;
                if (key == "__class") className = pair.Value[index];
                else if (key == "__id") objectId = pair.Value[index];
                else list.Add(CreateAttribute(key, pair.Value));
            }
            if (string.IsNullOrEmpty(className) || string.IsNullOrEmpty(objectId))
            {
                return null;
            }
            var obj = DataObjectFactory.Create(cx, _cx, className, objectId, list);
            // The cache receives obj by ref and can replace it, so the caller gets whatever the
            // call leaves in obj.
            cx.DataObjectCache.Update(cx, ref obj, partial, _cx.PointOfView);
            return obj;
        }

        /// <summary>
        /// Hook for subclasses; it does nothing here.
        /// </summary>
        internal virtual void OnDeleted()
        {
        }

        /// <summary>
        /// Merges incoming attributes without permission checks and returns whether anything
        /// changed. A null attribute, or a Function attribute whose first value is empty, means
        /// removal. Events are raised only after the lock is released.
        /// </summary>
        internal bool UpdateAttributes(IReadOnlyList<DataAttribute> attributes, bool partial)
        {
            List<string> names = null;
            EnterMutableRegion();
            try
            {
                for (int i = 0, j = attributes.Count; i < j; i++)
                {
                    var newattr = attributes[i];
                    var index = IndexOf(newattr.Name);
                    if (index < 0)
                    {
                        if (!newattr.IsNull && !(newattr.Type == DataAttributeType.Function && newattr.GetString(0).Length == 0))
                        {
                            MakeMutable(newattr.Name, false).Add(newattr);
                            AddChanged(ref names, newattr.Name);
                        }
                    }
                    else
                    {
                        var oldattr = m_Attributes[index];
                        if (newattr.IsNull || (newattr.Type == DataAttributeType.Function && newattr.GetString(0).Length == 0))
                        {
                            MakeMutable(newattr.Name, false).RemoveAt(index);
                            AddChanged(ref names, newattr.Name);
                        }
                        else if (!newattr.Equals(oldattr))
                        {
                            MakeMutable(newattr.Name, false)[index] = newattr;
                            AddChanged(ref names, newattr.Name);
                        }
                    }
                }
                // With a full update, local attributes missing from the incoming set are removed,
                // except "cn".
                if (!partial)
                {
                    for (int i = 0, j = m_Attributes.Count; i < j; i++)
                    {
                        var oldattr = m_Attributes[i];
                        if (oldattr.Name == CommonAttributes.CommonName)
                        {
                            continue;
                        }
                        var found = false;
                        for (int k = 0, l = attributes.Count; k < l; k++)
                        {
                            if (oldattr.Name == attributes[k].Name)
                            {
                                found = true;
                                break;
                            }
                        }
                        if (!found)
                        {
                            // The copy keeps the same order as the current list, so the match
                            // found here sits at index i.
                            var list = MakeMutable(oldattr.Name, false);
                            for (int k = 0, l = list.Count; k < l; k++)
                            {
                                if (list[k].Name == oldattr.Name)
                                {
                                    list.RemoveAt(k);
                                    break;
                                }
                            }
                            // Removing shifts later items left, so i and j step back and the same
                            // index is checked again. For example, with [cn, x, a] and incoming
                            // [a], removing x leaves [cn, a], and the next pass checks a at index
                            // 1 with j = 2.
                            --i;
                            --j;
                            AddChanged(ref names, oldattr.Name);
                        }
                    }
                }
                // Merged data counts as the stored state: MakeImmutable(false) clears m_List, so
                // IsModified becomes false even if local edits were pending.
                m_isModifiedChanged = (names != null);
                MakeImmutable(false);
            }
            finally
            {
                ExitMutableRegion();
            }
            if (names == null) return false;
            for (int i = 0, j = names.Count; i < j; i++)
            {
                var name = names[i];
                // The permissions object is rebuilt from the new value, or from null when "__acl"
                // was removed. ACLChanged fires before AttributeChanged for it.
                if (name == "__acl")
                {
                    string aclString = null;
                    DataAttribute aclattr;
                    if (TryGetAttribute("__acl", out aclattr)) aclString = aclattr.GetString(0);
                    var old = m_acl;
                    var acl = new DataObjectPermissions(ObjectClass, aclString);
                    m_acl = acl;
                    InvokeACLChanged(old, acl);
                }
                InvokeAttributeChanged(name);
            }
            return true;
        }

        #region Protected

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                var list = m_List;
                // After an edit m_List is also the current attribute list, so clearing it empties
                // what readers see.
                if (list != null) list.Clear();
                ACLChanged = null;
                AttributeChanged = null;
                PropertyChanged = null;
            }
        }

        /// <summary>
        /// Returns the current list; later edits install a new one rather than changing this one.
        /// </summary>
        protected IReadOnlyList<DataAttribute> GetAttributes()
        {
            return m_Attributes;
        }

        /// <summary>
        /// True only when every bit of flag is set, with 0 passed as the fallback. For example, a
        /// stored 4 with flag 6 gives 4 &amp; 6 = 4, which is not 6, so false.
        /// </summary>
        protected bool GetFlag(string name, int flag)
        {
            return (this.GetInt32Safe(name, 0) & flag) == flag;
        }

        protected bool HasAttribute(string name, DataAttributeType type)
        {
            DataAttribute attribute;
            return TryGetAttribute(name, out attribute) && attribute.Type == type;
        }

        protected void InvokePropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        protected void InvokePropertyChanged(params string[] names)
        {
            var handler = PropertyChanged;
            if (handler == null) return;
            for (int i = 0, j = names.Length; i < j; i++) handler(this, new PropertyChangedEventArgs(names[i]));
        }

        /// <summary>
        /// Called for every changed name except "cn", which InvokeAttributeChanged handles itself.
        /// </summary>
        protected virtual void OnAttributeChanged(string name)
        {
            if (name == CommonAttributes.CommonName)
            {
                InvokePropertyChanged("CommonName");
            }
        }

        /// <summary>
        /// Sets or clears the bits and stores the result as an Int32 string through the
        /// permission-checked setter. For example, 5 with flag 4 cleared becomes 1.
        /// </summary>
        protected void SetFlag(string name, int flag, bool enabled)
        {
            var i = this.GetInt32Safe(name, 0);
            if (enabled) i |= flag;
            else i &= ~flag;
            SetAttributeString(name, i.ToString(), DataAttributeType.Int32);
        }

        #endregion

        #region Private

        /// <summary>
        /// Creates the list on first use, so null means nothing changed. Duplicate names are
        /// recorded once.
        /// </summary>
        private void AddChanged(ref List<string> list, string name)
        {
            if (list == null) list = new List<string>();
            if (list.Contains(name)) return;
            list.Add(name);
        }

        private void CheckDeletePermissions()
        {
            if (!m_acl.CanDelete()) throw new InvalidOperationException("DataObject cannot be deleted");
        }

        /// <summary>
        /// name is not consulted; the check applies to the whole object.
        /// </summary>
        private void CheckUpdatePermissions(string name)
        {
            if (!m_acl.CanUpdate()) throw new InvalidOperationException("DataObject cannot be updated");
        }

        private void EnterMutableRegion()
        {
            Monitor.Enter(m_lock);
        }

        /// <summary>
        /// The lock is released first, so IsModified handlers run outside it. The flag is reset
        /// before raising, so each change notifies once.
        /// </summary>
        private void ExitMutableRegion()
        {
            Monitor.Exit(m_lock);
            if (m_isModifiedChanged)
            {
                m_isModifiedChanged = false;
                InvokePropertyChanged(nameof(IsModified));
            }
        }

        /// <summary>
        /// Linear scan with case-sensitive comparison that returns the first match.
        /// </summary>
        private int IndexOf(string name)
        {
            for (int i = 0, j = m_Attributes.Count; i < j; i++)
            {
                if (m_Attributes[i].Name == name) return i;
            }
            return -1;
        }

        private void InvokeACLChanged(DataObjectPermissions oldACL, DataObjectPermissions newACL)
        {
            ACLChanged?.Invoke(this, new DataObjectPermissionsChangedEventArgs(this, oldACL, newACL));
        }

        /// <summary>
        /// Raises AttributeChanged first, then either the CommonName property or the subclass hook
        /// followed by the mapped property.
        /// </summary>
        private void InvokeAttributeChanged(string name)
        {
            var handler = AttributeChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(name));
            if (name == CommonAttributes.CommonName)
            {
                InvokePropertyChanged("CommonName");
            }
            else
            {
                OnAttributeChanged(name);
                if (AttributeToPropertyMap.TryGetValue(name, out string propName)) InvokePropertyChanged(propName);
            }
        }

        /// <summary>
        /// true marks a local edit and keeps m_List pending. false, used after a successful send or
        /// a merge, clears it.
        /// </summary>
        private void MakeImmutable(bool isLocal)
        {
            if (!isLocal) m_List = null;
        }

        /// <summary>
        /// Server merges pass false and bypass the ACL; local edits check it before copying.
        /// </summary>
        private IList<DataAttribute> MakeMutable(string name, bool checkUpdatePermissions = true)
        {
            if (checkUpdatePermissions) CheckUpdatePermissions(name);
            // Copy-on-write. Every edit copies the current snapshot, and afterwards m_List and
            // m_Attributes refer to the same new list. Enumerators already taken over an older
            // snapshot never see these edits. IsModified stays true while m_List is set.
            var newList = new List<DataAttribute>(m_Attributes);
            m_List = newList;
            m_Attributes = newList;
            return newList;
        }

        /// <summary>
        /// Forwards a received attribute change name through this object's own event chain.
        /// </summary>
        private void Parent_AttributeChanged(object sender, PropertyChangedEventArgs e)
        {
            InvokeAttributeChanged(e.PropertyName);
        }

        #endregion

        #endregion

        #region Fields

        /// <summary>
        /// Replaced, never changed in place, whenever "__acl" changes through a merge.
        /// </summary>
        private DataObjectPermissions m_acl;
        /// <summary>
        /// Unique per constructed instance in the process, counting up from 1.
        /// </summary>
        public readonly long InstanceId;
        /// <summary>
        /// Guards list copying and replacement; reads go without it.
        /// </summary>
        private readonly object m_lock = new object();
        private static long ms_instanceIdCounter;
        /// <summary>
        /// The current list; every write replaces it instead of editing it in place.
        /// </summary>
        private IReadOnlyList<DataAttribute> m_Attributes;
        /// <summary>
        /// Set inside the lock and consumed by ExitMutableRegion to raise IsModified once.
        /// </summary>
        private bool m_isModifiedChanged;
        private bool m_isMonitored = false;
        /// <summary>
        /// Non-null while local edits are pending, and the same reference as m_Attributes right
        /// after an edit.
        /// </summary>
        private IList<DataAttribute> m_List;

        #endregion

        #region Nested

        /// <summary>
        /// Attribute name constants. "cn" backs CommonName and is kept during full merges.
        /// </summary>
        internal static class CommonAttributes
        {
            public const string CommonName = "cn";
            public const string Extension = "ipPhone";
            public const string GivenName = "givenName";
            public const string Location = "l";
            public const string MailAddress = "mail";
            public const string Mobile = "mobile";
            public const string Organization = "o";
            public const string OrganizationalUnit = "ou";
            public const string Surname = "sn";
            public const string Title = "title";
        }

        #endregion
    }
}
