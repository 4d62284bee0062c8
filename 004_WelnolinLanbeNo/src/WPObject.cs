/*
 * Base for objects that mirror server-side entities and sit in a parent/child tree. Each object
 * keeps a lock-guarded child list, a parent reference with a parent count, a property bag, and a
 * session and version that are looked up once and then cached. Update applies a batch of server
 * data: each value is converted by PrepareValue and set through type info, while the overridden
 * InvokePropertyChanged only records property names. After the batch the recorded names are copied
 * and notified outside the lock. The generic subclass adds an access control list parsed from a
 * brace-delimited, comma-separated list of enum names.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Welnolin.Collections;
using Welnolin.Reflection;
using Welnolin.LanbeNo;
using Welnolin.LanbeNo.Connections;
using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.Schema;
using Welnolin.LanbeNo.Security;
using Welnolin.LanbeNo.Sessions;
using Welnolin.LanbeNo.Softphone;
using Newtonsoft.Json.Linq;

namespace Welnolin.LanbeNo
{
    using System.Collections.Generic;
    using System.Linq;
    using Schema.Core;
    using Sessions;
    using static Constraints;

    [TODO("cleanup")]
    public abstract class WPObject : Component, IObject, IEntity, INotifyPropertyChanged
    {
        /// <summary>
        /// Names recorded by InvokePropertyChanged while Update applies a batch; copied and cleared
        /// at the end of each Update.
        /// </summary>
        private readonly List<string> m_ChangeSet = new List<string>(10);
        /// <summary>
        /// Created on the first ChildAdded; null means no children have ever been added. Reads and
        /// writes happen under m_lock.
        /// </summary>
        private List<WPObject> m_Children;
        private DateTime m_createdUtc;
        private readonly WPContext m_Context;
        private readonly object m_lock = new object();
        protected LogWriter p_Log;
        private WPObject m_Parent;
        /// <summary>
        /// Raised by SetParent whenever a different parent is assigned and lowered by RemoveParent,
        /// which returns the new count to its caller.
        /// </summary>
        private int m_parentCount;
        private readonly WPPropertyBag m_PropertyBag;
        private WPSession m_Session;
        /// <summary>
        /// Makes the Session lookup run only once, even when that lookup finds no session.
        /// </summary>
        private bool m_sessionChecked;
        private string m_toString;
        /// <summary>
        /// Left unset while no session or no non-negative version is found, so later reads try the
        /// lookup again.
        /// </summary>
        private int? m_version;

        public abstract string ObjectType { get; }

        #region [ public events ]

        public event WPObjectChildDelegate ChildAddedEvent;

        public event WPObjectChildDelegate ChildRemovedEvent;

        #endregion [ public events ]

        /// <summary>
        /// Returns the live list, or a shared empty list when none exists. Unlike GetChildren, it
        /// makes no copy.
        /// </summary>
        internal IReadOnlyList<WPObject> Children
        {
            get
            {
                var self = m_Children;
                return self ?? Empty<WPObject>.ReadOnlyList;
            }
        }

        public WPContext Context
            => m_Context;

        public DateTime CreatedUtc
        {
            get => m_createdUtc;
            internal set
            {
                // The default DateTime marks the value as unset, so only the first non-default
                // assignment is accepted.
                if (m_createdUtc != default(DateTime))
                    throw new InvalidOperationException("unable to alter created datetime");
                m_createdUtc = value;
            }
        }

        internal bool HaveChildren
            => m_Children != null && m_Children.Count > 0;

        public string ObjectId { get; internal set; }

        protected virtual string ObjectName => GetType().Name;

        public int ObjectVersion
        {
            get
            {
                // With no session, or when EnabledObjects returns a negative value such as -1, the
                // result is 0 and nothing is cached. A value of 3 is cached and returned on every
                // later read.
                if (!m_version.HasValue)
                {
                    var session = Session;
                    if (session == null)
                        return 0;

                    var version = session.EnabledObjects.GetVersion(ObjectName);
                    if (version < 0)
                        return 0;

                    m_version = version;
                }

                return m_version.Value;
            }
        }

        public WPObject Parent
            => m_Parent;

        public WPPropertyBag PropertyBag
            => m_PropertyBag;

        public WPSession Session
        {
            get
            {
                if (!m_sessionChecked)
                {
                    m_sessionChecked = true;
                    // Resolves to the object itself if it is a WPSession, otherwise to the nearest
                    // ancestor that is one. A null result is cached too, so attaching the object
                    // to a session afterwards does not change it.
                    m_Session = this as WPSession ?? this.GetParentToRoot<WPSession>();
                }

                return m_Session;
            }
        }

        public object UserToken { get; set; }

        protected internal WPObject(LogWriter log, WPContext cx)
        {
            Constraints.NotNull(log, nameof(log));
            Constraints.NotNull(cx, nameof(cx));

            p_Log = log;
            m_Context = cx;
            // The bag gets a sub-logger keyed "PropertyBag" and a reference back to this owner.
            m_PropertyBag = new WPPropertyBag(log["PropertyBag"], cx, this);
        }


        // [ methods ]

        public T FindChild<T>(Predicate<T> predicate = null)
            where T : WPObject
            => FindChildInternal(predicate);

        public override string ToString()
        {
            // Built once and cached, so later changes to ObjectId or version are not reflected.
            // For example, type Foo with ObjectId "42" and version 3 gives "Foo#42(v3)".
            if (m_toString == null)
            {
                m_toString = string.IsNullOrEmpty(ObjectId)
                           ? GetType().Name
                           : GetType().Name + "#" + ObjectId;

                var version = ObjectVersion;
                // ObjectVersion never returns a negative value, so the suffix is always appended,
                // for example "(v0)" when there is no session.
                if (version >= 0)
                    m_toString += $"(v{version})";
            }
            return m_toString;
        }

        // [ internal API ]

        internal bool ChildAdded(WPObject obj)
        {
            // Parents are compared by ObjectId, not by reference, so only a move to a parent with
            // a different id is logged.
            if (obj.Parent != null && obj.Parent.ObjectId != ObjectId)
                p_Log.Info($"object multi parented from {obj.Parent} to {this}");

            lock (m_lock)
            {
                // Adding the same child twice returns false and raises no hook or event.
                var list = m_Children ?? (m_Children = new List<WPObject>());

                if (list.Contains(obj))
                    return false;

                list.Add(obj);
            }

            // The hook and the event run outside the lock, so handlers may add or remove children
            // without deadlocking on this object.
            OnChildAdded(obj);
            ChildAddedEvent?.Invoke(this, obj);
            return true;
        }

        internal bool ChildRemoved(WPObject obj)
        {
            // Returns false when there is no list or the object is not in it; in that case no hook
            // or event is raised.
            lock (m_lock)
                if (m_Children == null || !m_Children.Remove(obj))
                    return false;

            OnChildRemoved(obj);
            ChildRemovedEvent?.Invoke(this, obj);
            return true;
        }

        internal IReadOnlyList<T> GetDescendents<T>(bool deep = false, Predicate<T> predicate = null)
            where T : class, IObject
        {
            List<T> list = null;
            // Starts with a null list, so a result list is allocated only when the first match is
            // found.
            return GetDescendents(ref list, deep, predicate);
        }
        
        internal IReadOnlyList<WPObject> GetChildren()
        {
            lock (m_lock)
            {
                // Returns a snapshot copy taken under the lock, so callers can iterate it while
                // children change.
                return !HaveChildren
                    ? Empty<WPObject>.ReadOnlyList
                    : new List<WPObject>(m_Children);
            }
        }

        /// <summary>
        /// Retrieves all children of the specific type
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        internal IReadOnlyList<T> GetChildren<T>()
            where T : class, IObject
        {
            lock(m_lock)
            {
                if (HaveChildren)
                {
                    List<T> list = null;
                    for (int i = 0, count = m_Children.Count; i < count; i++)
                    {
                        if (m_Children[i] is T typed)
                        {
                            (list ?? (list = new List<T>())).Add(typed);
                        }
                    }
                    return list ?? Empty<T>.ReadOnlyList;
                }
                return Empty<T>.ReadOnlyList;
            }
        }

        /// <summary>
        /// Depth-first search method to find our first child node of the specified type
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="predicate"></param>
        /// <returns></returns>
        internal T FindChildInternal<T>(Predicate<T> predicate = null)
            where T : WPObject
        {
            // Checks every direct child before descending, and then recurses into each child in
            // order. With children A (whose child B matches) and C (which matches), C is returned.
            // Each recursive call takes the child's lock while this lock is still held.
            if (!HaveChildren)
                return default(T);

            lock (m_lock)
            {
                for (int i = 0, count = m_Children.Count; i < count; i++)
                {
                    // find per depth
                    if (m_Children[i] is T typed)
                    {
                        // check predicate
                        if (predicate == null || predicate(typed))
                            return typed;
                    }
                }

                // now look per node
                for (int i = 0, count = m_Children.Count; i < count; i++)
                {
                    var retv = m_Children[i].FindChildInternal(predicate);
                    if (retv != null)
                        return retv;
                }
            }

            return default(T);
        }

        internal object PrepareValue(TypeInfo info, string key, object value)
        {
            // Converts raw server values (strings, JSON arrays and objects) to the member type
            // named by key. An unknown key, or a string that fails to parse, falls through and
            // returns the original value.
            var memberType = info.GetMemberType(key);
            if (memberType == null)
                return value;

            if (memberType == typeof(WPIPEndPoint))
            {
                if (value is string str)
                {
                    // An empty string clears the endpoint. A non-empty string that does not parse
                    // is returned unchanged as a string.
                    if (string.IsNullOrEmpty(str))
                        return null;

                    if (WPIPEndPoint.TryParse(str, out var point))
                        return point;
                }
            }
            else if (memberType == typeof(SPCodec))
            {
                if (value is string str && SPCodec.TryParse(str, out var codec))
                    return codec;
            }
            else if (memberType == typeof(DataObjectReference))
            {
                if (value is string str)
                {
                    if (DataObjectReference.TryParse(Context, str, out var dor))
                        return dor;
                }
            }
            else if (memberType == typeof(WPACL))
            {
            }
            else if (memberType == typeof(WPTokenCollection))
            {
                // Anything other than a JArray yields null. Tokens that fail WPToken.TryParse are
                // dropped from the collection.
                if (!(value is JArray array))
                    return null;

                var vals = array.Values<string>();

                var list = new List<WPToken>();
                foreach (var src in vals)
                    if (WPToken.TryParse(src, out var obj))
                        list.Add(obj);

                return new WPTokenCollection(list);
            }
            else if (memberType == typeof(IReadOnlyList<EIDProvider>))
            {
                if (!(value is JArray array))
                    return null;

                var vals = array.Values<string>();
                var list = new List<EIDProvider>();
                foreach (var src in vals)
                {
                    // Unrecognised provider names become Unknown rather than being dropped, so the
                    // result has one entry per array element.
                    if (!Enum.TryParse(src, out EIDProvider ep))
                        ep = EIDProvider.Unknown;

                    list.Add(ep);
                }
                return list;
            }
            else if (memberType == typeof(EIDIdentity))
            {
                // A non-object value yields the default identity. Fields missing from the object
                // are passed as null.
                if (!(value is JObject obj))
                    return default(EIDIdentity);

                var s_provider = obj["Provider"]?.ToString();
                var s_ssn = obj["SSN"]?.ToString();
                var s_ref = obj["Reference"]?.ToString();
                var s_name = obj["Name"]?.ToString();

                if (!Enum.TryParse(s_provider, out EIDProvider provider))
                    provider = EIDProvider.Unknown;

                return new EIDIdentity(provider, s_ref, s_name, s_ssn);
            }
            else if (value is JArray array && memberType == typeof(string[]))
            {
                // Applies only when the value is a JArray. Null elements stay null, and an empty
                // array maps to the shared empty array.
                if (array.Count == 0)
                    return Empty<string>.Array;

                var list = new List<string>(array.Count);
                for (int i = 0, count = array.Count; i < count; i++)
                    list.Add(array[i]?.ToString());

                return list.ToArray();
            }

            return value;
        }

        [TODO("should not dispose self here!")]
        internal void Removed()
        {
            // Disposes the property bag, detaches all event subscribers and then disposes the
            // object itself.
            m_PropertyBag.Dispose();

            ChildAddedEvent = null;
            ChildRemovedEvent = null;

            ((IDisposable)this).Dispose();
        }

        internal int RemoveParent(WPObject parent)
        {
            // Clears m_Parent only if it still points at the given parent. The count is
            // decremented either way.
            Interlocked.CompareExchange(ref m_Parent, null, parent);
            return Interlocked.Decrement(ref m_parentCount);
        }

        internal void SetParent(WPObject parent)
        {
            // Assigning the same parent again does not raise the count.
            if (!ReferenceEquals(m_Parent, parent))
            {
                Interlocked.Increment(ref m_parentCount);
                m_Parent = parent;
            }
        }

        internal void Update(DataList data)
        {
            // An empty batch returns without resolving type info or notifying anything.
            if (data.Count == 0)
                return;

            var typeinfo = Platform.Current.GetTypeInfo(GetType());

            string[] changeset;
            lock (m_ChangeSet)
            {
                foreach (var kvp in data)
                {
                    // breaking down ACL into multiple parts would be noise,
                    // so we directly say that ACL changed.
                    if (kvp.Key == "ACL")
                    {
                        UpdateACL(kvp.Value);
                    }
                    else
                    {
                        var value = PrepareValue(typeinfo, kvp.Key, kvp.Value);
                        // The result of TrySetProperty is not checked. Any property change it
                        // causes goes through InvokePropertyChanged into m_ChangeSet.
                        var result = typeinfo.TrySetProperty(this, kvp.Key, value);
                    }
                }

                // check if anything changed
                if (m_ChangeSet.Count == 0)
                    return;

                // [ copy changed ]
                changeset = new string[m_ChangeSet.Count];
                // Copying the names lets NotifyChanges run after the lock is released, so handlers
                // that call back into this object are not blocked.
                m_ChangeSet.CopyTo(changeset, 0);

                // [ clear changed ]
                m_ChangeSet.Clear();
            }

            // [ notify changed ]
            NotifyChanges(changeset);
        }

        // [ protected ]
        // allow to access to any instance on this object. only make visible if deemed necessary
        protected T GetChild<T>(Predicate<T> predicate = null)
            where T : WPObject
        {
            // Searches direct children only, unlike FindChild, which descends the whole subtree.
            lock (m_lock)
            {
                if (!HaveChildren)
                {
                    return default(T);
                }

                for (int i = 0, count = m_Children.Count; i < count; i++)
                {
                    if (m_Children[i] is T typed)
                    {
                        if (predicate == null || predicate(typed))
                            return typed;
                    }
                }
            }

            return default(T);
        }

        protected IReadOnlyList<T> GetDescendents<T>(ref List<T> list, bool deep = false, Predicate<T> predicate = null)
            where T : class, IObject
        {
            // Matches accumulate in the shared list passed by ref. In recursive calls the return
            // value is ignored, and only the top-level call's return is used.
            lock (m_lock)
            {
                // [ return early ]
                if (m_Children == null || m_Children.Count == 0)
                    return Empty<T>.ReadOnlyList;

                for (int i = 0, count = m_Children.Count; i < count; i++)
                {
                    var child = m_Children[i];

                    // [ check object ]
                    if (child is T typed)
                        if (predicate == null || predicate(typed))
                            (list ?? (list = new List<T>())).Add(typed);

                    // [ check all children ]
                    if (deep)
                        child.GetDescendents(ref list, true, predicate);
                }

                // [ return list ]
                return list ?? Empty<T>.ReadOnlyList;
            }
        }

        /// <summary>
        /// Looks only at the immediate parent; use GetParentToRoot to search further up.
        /// </summary>
        protected T GetParent<T>()
            where T : class, IObject
            => Parent as T;

        protected T GetParentToRoot<T>()
            where T : WPObject
        {
            // Walks the parent chain starting from Parent, so the object itself is never returned.
            // It yields the nearest ancestor of type T, or null at the root.
            var parent = Parent;
            if (parent == null)
                return default(T);

            if (parent is T typed)
                return typed;

            return parent.GetParentToRoot<T>();
        }

        /// <summary>
        /// Notification is deferred until the end of Update. Names are stored in a list, so a
        /// property changed twice in one batch is notified twice.
        /// </summary>
        protected override void InvokePropertyChanged(string propertyName)
        {
            // [ store as dirty ]
            m_ChangeSet.Add(propertyName);
            // [ wait for update from server ]
        }

        /// <summary>
        /// Raises the notification at once, bypassing the deferred change set.
        /// </summary>
        protected void InvokePropertyChangedImmediate(string propertyName)
        {
            base.InvokePropertyChanged(propertyName);
        }

        protected virtual void OnChildAdded(WPObject obj)
        {
        }

        protected virtual void OnChildRemoved(WPObject obj)
        {
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
        }

        protected async Task<WPResult> SetPropertyRemoteAsync(string propertyName, object value)
        {
            // Sends a one-entry modify request for this object. Local state is not changed here;
            // the local value changes only when Update applies incoming data.
            var dl = new DataList
            {
                {propertyName, value}
            };
            var request = new ObjectModifyRequest(ObjectType, ObjectId, dl);
            var result = await Context.Connection.SendAsync<ObjectModifyResponse>(this, request).SuppressContextFlow();
            return result.Result;
        }

        protected virtual void UpdateACL(object value)
        {
        }

        // [ private ]
        private void NotifyChanges(IReadOnlyList<string> propertyNames)
        {
            // For each recorded name, in order, the OnPropertyChanged hook runs before the
            // PropertyChanged event.
            for (int i = 0, count = propertyNames.Count; i < count; i++)
            {
                var propertyName = propertyNames[i];
                OnPropertyChanged(propertyName);
                base.InvokePropertyChanged(propertyName);
            }
        }
    }

    public abstract class WPObject<T> : WPObject
        where T : struct, IComparable
    {
        public Welnolin.Security.Permissions.AccessControlList<T> ACL => m_ACL;

        /// <summary>
        /// Exposed through the ACL property as its base list type. Its contents are filled by
        /// UpdateACL during Update.
        /// </summary>
        private readonly WPACL<T> m_ACL = new WPACL<T>(null);

        internal WPObject(LogWriter log, WPContext cx)
            : base(log, cx)
        {
        }

        protected override void UpdateACL(object value)
        {
            // Called by Update for the "ACL" key. The raw value is parsed only if it is a string;
            // any other value becomes an empty list.
            m_ACL.Update(this, ParseString(value as string));
            // invoked because WPACL does not hit InvokePropertyChanged
            InvokePropertyChanged(nameof(ACL));
        }

        private static IReadOnlyList<T> ParseString(string value)
        {
            // For example, "{Read,write,,Bogus}" has its braces stripped and splits into Read,
            // write and Bogus, since empty entries are removed. Parsing ignores case, so for an
            // enum T with Read and Write members it yields Read and Write, and Bogus is dropped.
            if (string.IsNullOrEmpty(value) || value == "{}")
                return Empty<T>.ReadOnlyList;

            if (value.StartsWith("{"))
                value = value.Substring(1);
            if (value.EndsWith("}"))
                value = value.Substring(0, value.Length - 1);

            var src = value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var list = new List<T>();

            for (int i = 0, count = src.Length; i < count; i++)
                if (Enum.TryParse(src[i], true, out T type))
                    list.Add(type);

            return list;
        }
    }
}
