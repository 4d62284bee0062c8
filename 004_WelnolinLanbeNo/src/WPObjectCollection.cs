/*
 * Keeps a registry of live objects keyed by object id, built and changed from server
 * notifications. Add creates an object through WPObjectFactory, links it to its parent and applies
 * its initial data. It then tells the parent, the context and ObjectAdded subscribers, outside the
 * lock, and finally pulses threads blocked in WaitForObject. Update applies change data to one
 * object or to a computed group, and Remove detaches and disposes objects, taking children with
 * them. Every read and write of the dictionary happens while locking the dictionary itself, which
 * is also the monitor that WaitForObject waits on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Welnolin.LanbeNo.Schema;
using Welnolin.LanbeNo.Schema.Core;

namespace Welnolin.LanbeNo
{
    sealed class WPObjectCollection : IDisposable
    {
        /// <summary>
        /// Serves three roles: the id-to-object map, the lock object for every access, and the
        /// monitor that Add pulses and WaitForObject waits on.
        /// </summary>
        readonly IDictionary<string, WPObject> m_Objects = new Dictionary<string, WPObject>();
        readonly LogWriter m_Log;
        readonly WPContext m_Context;
        /// <summary>
        /// Set by Dispose before it takes the lock. Add reads it again under the lock, so an Add
        /// racing with Dispose either inserts before Dispose takes its snapshot or returns without
        /// inserting.
        /// </summary>
        bool m_disposed;

        /// <summary>
        /// Raised only for newly inserted objects, after the context's ObjectCreated call;
        /// exceptions thrown by handlers are logged and not passed to the caller of Add.
        /// </summary>
        public event Action<WPObject> ObjectAdded;

        public WPObjectCollection(LogWriter log, WPContext cx)
        {
            Constraints.NotNull(log, nameof(log));
            Constraints.NotNull(cx, nameof(cx));

            m_Log = log;
            m_Context = cx;
        }

        /// <summary>
        /// For an id that is already present, no new object is built; the existing one is still
        /// given its parent, updated and passed to ChildAdded, but the context, ObjectAdded and the
        /// waiters are not notified again. An unknown type makes the factory return null, and the
        /// notification is dropped with a debug log.
        /// </summary>
        public void Add(ObjectCreatedNotification notification)
        {
            Constraints.NotNull(notification, nameof(notification));

            if (m_disposed)
            {
                return;
            }

            var log = m_Log;
            var no = notification.Object;
            var id = no.ObjectId;
            string parentId = null;
            bool alreadyExists = false;

            WPObject obj;
            lock (m_Objects)
            {
                if (m_disposed)
                {
                    return;
                }

                // Lookup and insert share one lock, so two concurrent Adds for the same id produce
                // a single object, and the second one takes the alreadyExists path.
                if (!m_Objects.TryGetValue(id, out obj))
                {
                    obj = WPObjectFactory.Create(m_Log, m_Context, no.ObjectType, no.ObjectId);
                    if (obj == null)
                    {
                        if (log.IsDebugEnabled)
                        {
                            log.Debug("ignored adding object of type: " + no.ObjectType + " (" + no.ObjectId + ")");
                        }
                        return;
                    }
                    obj.CreatedUtc = no.CreatedUTC;
                    m_Objects.Add(id, obj);
                }
                else
                {
                    alreadyExists = true;
                }
            }

            if (no.Parent != null)
            {
                parentId = no.Parent.ObjectId;
            }

            if (log.IsVerboseEnabled)
            {
                log.Verbose("Add: " + obj + " (parent: " + no.Parent + ")");
            }

            WPObject parent = null;
            // The parent must already be in the collection; if it is not, a warning is logged and
            // the object is kept without a parent.
            if (!String.IsNullOrEmpty(parentId))
            {
                if (TryGetObject(parentId, out parent))
                {
                    obj.SetParent(parent);
                }
                else
                {
                    log.Warn($"failed to locate parent with id: {no.Parent}");
                }
            }

            // Data is applied before ChildAdded is called, so the parent is told about a child
            // that already holds its initial state.
            if (no.Data != null)
            {
                obj.Update(no.Data);
            }

            // Runs outside the lock so parent code may call back into this collection without
            // deadlocking; its exceptions are logged so the remaining notifications still run.
            if (parent != null)
            {
                try
                {
                    parent.ChildAdded(obj);
                }
                catch (Exception e)
                {
                    log.Error($"unhandled exception when calling {nameof(parent.ChildAdded)} on type {parent.GetType().Name} with id {parent.ObjectId}; child: {obj}", e);
                }
            }

            if (!alreadyExists)
            {
                m_Context.ObjectCreated(obj);

                var evt = ObjectAdded;
                if (evt != null)
                {
                    try
                    {
                        evt(obj);
                    }
                    catch (Exception e)
                    {
                        log.Error("unhandled exception when generating ObjectAdded event on type " + obj.GetType().Name + " with id " + obj.ObjectId, e);
                    }
                }
            }

            // PulseAll wakes every WaitForObject waiter, and each one rechecks the dictionary for
            // its own id. Pulsing happens only on a real insert and only after the ObjectAdded
            // handlers have run.
            if (!alreadyExists)
            {
                lock (m_Objects)
                {
                    Monitor.PulseAll(m_Objects);
                }
            }
        }

        /// <summary>
        /// Empties the map without disposing or notifying any object and without setting
        /// m_disposed, so later Adds still work.
        /// </summary>
        public void Clear()
        {
            m_Log.Verbose("Clear()");

            lock (m_Objects)
            {
                m_Objects.Clear();
            }
        }

        /// <summary>
        /// Takes a snapshot of the objects under the lock and disposes them after releasing it. If
        /// the collection is empty, it returns before logging; a second call returns at once.
        /// </summary>
        public void Dispose()
        {
            m_Log.Verbose("Dispose()");

            // Bail out if already disposed!
            if (m_disposed)
            {
                return;
            }
            m_disposed = true;

            IDisposable[] disposables;

            lock (m_Objects)
            {
                int count = m_Objects.Count;
                if (count == 0)
                {
                    return;
                }

                // The copy lets disposal run outside the lock, so object Dispose code can call
                // back into this collection.
                disposables = new List<WPObject>(m_Objects.Values).ToArray();

                m_Objects.Clear();
            }

            if (m_Log.IsVerboseEnabled)
            {
                m_Log.Verbose($"disposing {disposables.Length} objects");
            }

            Utility.SafeDispose(disposables);
        }

        /// <summary>
        /// Returns the first object of type T that matches, in dictionary enumeration order, which
        /// is not insertion order by contract; a null predicate matches any T. The predicate runs
        /// while the lock is held.
        /// </summary>
        public T Get<T>(Predicate<T> predicate) where T : WPObject
        {
            lock (m_Objects)
            {
                foreach (var obj in m_Objects)
                {
                    if (obj.Value is T)
                    {
                        T typed = (T)obj.Value;
                        if (predicate == null || predicate(typed))
                        {
                            return typed;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The list is allocated only when the first match is found; with no matches, the shared
        /// empty array is returned rather than a new list.
        /// </summary>
        public IReadOnlyList<T> GetAll<T>(Predicate<T> predicate = null) where T : WPObject
        {
            List<T> list = null;
            lock (m_Objects)
            {
                foreach (var obj in m_Objects)
                {
                    if (obj.Value is T)
                    {
                        T typed = (T)obj.Value;
                        if (predicate == null || predicate(typed))
                        {
                            if (list == null)
                            {
                                list = new List<T>();
                            }
                            list.Add(typed);
                        }
                    }
                }
            }
            if (list == null)
            {
                return Empty<T>.Array;
            }
            return list;
        }

        /// <summary>
        /// Returns an empty read-only list when no object has the given id.
        /// </summary>
        public IReadOnlyList<WPObject> GetChildren(string parentId)
        {
            var obj = GetObject(parentId);
            if (obj != null)
            {
                return obj.GetChildren();
            }
            return Empty<WPObject>.ReadOnlyList;
        }

        public int GetCount(Predicate<WPObject> predicate)
        {
            Constraints.NotNull(predicate, nameof(predicate));

            var count = 0;
            lock (m_Objects)
            {
                foreach (var kvp in m_Objects)
                {
                    if (predicate(kvp.Value))
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Objects that are not of type T are skipped before the predicate is called, so the
        /// predicate never sees null.
        /// </summary>
        public int GetCount<T>(Predicate<T> predicate) where T : WPObject
        {
            Constraints.NotNull(predicate, nameof(predicate));

            var count = 0;
            lock (m_Objects)
            {
                foreach (var kvp in m_Objects)
                {
                    var obj = kvp.Value as T;
                    if (obj != null && predicate(obj))
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        public WPObject GetObject(string id)
        {
            Constraints.NotNullOrEmpty(id, nameof(id));

            lock (m_Objects)
            {
                WPObject result;
                if (m_Objects.TryGetValue(id, out result))
                {
                    return result;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null both when the id is unknown and when the stored object is not a T.
        /// </summary>
        public T GetObject<T>(string id) where T : WPObject
        {
            Constraints.NotNullOrEmpty(id, nameof(id));

            lock (m_Objects)
            {
                WPObject result;
                if (m_Objects.TryGetValue(id, out result))
                {
                    return result as T;
                }
            }
            return null;
        }

        /// <summary>
        /// Like Get, but the predicate is called for each T until one matches.
        /// </summary>
        public T Find<T>(Predicate<T> predicate) where T : WPObject
        {
            lock (m_Objects)
            {
                foreach (var obj in m_Objects)
                {
                    var typed = obj.Value as T;
                    if (typed != null && predicate(typed))
                    {
                        return typed;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Looks up the target by id only; unlike Resolve, it does not compare the object type
        /// before removing.
        /// </summary>
        public bool Remove(WPTarget target)
        {
            var obj = GetObject(target.ObjectId);
            if (obj == null)
            {
                m_Log.Info(String.Format("unable to remove target since it is not known: {0}", target));
                return false;
            }
            return Remove(obj);
        }

        /// <summary>
        /// Children go first, recursively, then the object leaves the map, its parent gets
        /// ChildRemoved, and Removed is called. Dispose runs in the finally block even when the
        /// object was not in the map, in which case the method returns false.
        /// </summary>
        public bool Remove(WPObject obj)
        {
            Constraints.NotNull(obj, nameof(obj));

            // implicitly remove children
            if (obj.HaveChildren)
            {
                var children = obj.GetChildren();
                for (int i = 0, count = children.Count; i < count; i++)
                {
                    var childObj = children[i];
                    // A child is removed only when RemoveParent returns zero; otherwise it stays
                    // in the collection.
                    if (childObj.RemoveParent(obj) == 0)
                    {
                        if (m_Log.IsVerboseEnabled)
                        {
                            m_Log.Verbose($"implicitly removing child {childObj} due to parent removal of {obj}");
                        }
                        Remove(childObj);
                    }
                }
            }

            bool removed;
            bool tellParent = false;
            WPObject parent = null;
            lock (m_Objects)
            {
                if (removed = m_Objects.Remove(obj.ObjectId))
                {
                    // The parent is read under the same lock as the removal, so ChildRemoved is
                    // called only by the call that actually removed the entry.
                    tellParent = (parent = obj.Parent) != null;
                }
            }
            try
            {
                if (removed)
                {
                    if (tellParent)
                    {
                        try
                        {
                            parent.ChildRemoved(obj);
                        }
                        catch (Exception e)
                        {
                            m_Log.Error($"unhandled exception when calling {nameof(parent.ChildRemoved)} on type {parent.GetType().Name} with id {parent.ObjectId}; child: {obj}", e);
                        }
                    }

                    obj.Removed();
                }
            }
            finally
            {
                try
                {
                    ((IDisposable)obj).Dispose();
                }
                catch (Exception e)
                {
                    m_Log.Error($"unhandled exception when attempting to dispose {obj}", e);
                }
            }
            return removed;
        }

        /// <summary>
        /// Returns null for a null target, an unknown id, or an object whose ObjectType differs
        /// from the target's, compared case-insensitively; for example, a target typed "spline"
        /// still resolves an object of type "SPLine".
        /// </summary>
        public WPObject Resolve(WPTarget target)
        {
            if (m_Log.IsVerboseEnabled)
            {
                m_Log.Verbose($"Resolve({target})");
            }
            if (target == null)
            {
                return null;
            }
            WPObject obj;
            if (!TryGetObject(target.ObjectId, out obj))
            {
                m_Log.Info($"unable to locate object: {target}");
                return null;
            }
            if (!obj.ObjectType.Equals(target.ObjectType, StringComparison.OrdinalIgnoreCase))
            {
                m_Log.Warn("found object with id '" + target.ObjectId + "' and expected type '" + target.ObjectType + "' but it currently is '" + obj.ObjectType + "'");
                return null;
            }
            return obj;
        }

        public bool TryGetObject(string id, out WPObject obj)
        {
            Constraints.NotNullOrEmpty(id, nameof(id));

            lock (m_Objects)
            {
                return m_Objects.TryGetValue(id, out obj);
            }
        }

        /// <summary>
        /// obj is left null and the result is false both when the id is missing and when the object
        /// is not a T.
        /// </summary>
        public bool TryGetObject<T>(string id, out T obj) where T : WPObject
        {
            obj = null;
            WPObject existing;
            if (TryGetObject(id, out existing))
            {
                return (obj = existing as T) != null;
            }
            return false;
        }

        /// <summary>
        /// Gathers objects matching AllOfType, children of AllChildrenOf and IncludeObjectIds, then
        /// drops every occurrence of each excluded id. The same object can be gathered more than
        /// once and is then updated once per occurrence. For example, types ["SPLine"] matching A
        /// and B, plus include [A] and exclude [B], gives [A, A], so A is updated twice.
        /// </summary>
        public void Update(ObjectClusteredChangeNotification notification)
        {
            var log = m_Log;
            var ids = new List<WPObject>();

            lock (m_Objects)
            {
                if (notification.AllOfType != null)
                {
                    foreach (string type in notification.AllOfType)
                    {
                        foreach (WPObject obj in m_Objects.Values)
                        {
                            // This comparison is ordinal and case-sensitive, unlike the one in
                            // Resolve.
                            if (obj.ObjectType == type)
                            {
                                ids.Add(obj);
                            }
                        }
                    }
                }

                if (notification.AllChildrenOf != null)
                {
                    foreach (string myId in notification.AllChildrenOf)
                    {
                        WPObject obj;
                        if (m_Objects.TryGetValue(myId, out obj))
                        {
                            if (obj.HaveChildren)
                            {
                                ids.AddRange(obj.Children);
                            }
                        }
                    }
                }

                if (notification.IncludeObjectIds != null)
                {
                    foreach (string myId in notification.IncludeObjectIds)
                    {
                        WPObject obj;
                        if (m_Objects.TryGetValue(myId, out obj))
                        {
                            ids.Add(obj);
                        }
                    }
                }
            }

            if (notification.ExcludeObjectIds != null)
            {
                foreach (string myId in notification.ExcludeObjectIds)
                {
                    // After RemoveAt, the next element shifts into slot i, so i and count both
                    // step back to recheck that slot and stop at the new end.
                    for (int i = 0, count = ids.Count; i < count; i++)
                    {
                        if (ids[i].ObjectId == myId)
                        {
                            ids.RemoveAt(i);
                            i--;
                            count--;
                        }
                    }
                }
            }

            if (ids.Count == 0)
            {
                log.Verbose("clustered change resulted in no object updates");
                return;
            }

            if (log.IsVerboseEnabled)
            {
                log.Verbose($"updating {ids.Count} objects as clustered change");
            }

            // Updates run outside the lock, using the snapshot list built above.
            for (int i = 0, count = ids.Count; i < count; i++)
            {
                ids[i].Update(notification.Data);
            }
        }

        /// <summary>
        /// A notification without an object is ignored; an unknown id logs a warning, and a null
        /// Data leaves the object unchanged.
        /// </summary>
        public void Update(ObjectChangedNotification notification)
        {
            var no = notification.Object;
            if (no == null)
            {
                return;
            }

            bool success;
            WPObject obj;
            lock (m_Objects)
            {
                success = m_Objects.TryGetValue(no.ObjectId, out obj);
            }
            if (!success)
            {
                m_Log.Warn("unable to locate object " + no.ObjectType + " with id " + no.ObjectId);
                return;
            }

            var data = no.Data;
            if (data != null)
            {
                obj.Update(data);
            }
        }

        [TODO("make it actually async!")]
        public Task<WPObject> WaitForObject(string id, int timeoutMilliseconds, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (m_Log.IsVerboseEnabled)
            {
                m_Log.Verbose($"WaitForObject({id}, {timeoutMilliseconds}, {cancellationToken})");
            }

            // The wait blocks a thread-pool thread. If the object is already present, it is
            // returned at once whatever the timeout; if not, a timeout of zero or less returns
            // null right away.
            var t = Task.Run(() =>
            {
                WPObject obj;
                lock (m_Objects)
                {
                    if (!m_Objects.TryGetValue(id, out obj))
                    {
                        var sw = new Stopwatch();
                        do
                        {
                            if (timeoutMilliseconds <= 0)
                            {
                                m_Log.Info("timeout (1) when waiting for object with id " + id);
                                return null;
                            }
                            sw.Start();
                            // Monitor.Wait releases the lock while blocked and takes it back on a
                            // pulse. Because any new object pulses, the loop rechecks the id and
                            // subtracts the time spent; for example, a 1000 ms timeout woken after
                            // 300 ms for another id keeps waiting with 700 ms left.
                            if (!Monitor.Wait(m_Objects, timeoutMilliseconds))
                            {
                                m_Log.Info("timeout (2) when waiting for object with id " + id);
                                return null;
                            }
                            sw.Stop();
                            timeoutMilliseconds -= (int)sw.ElapsedMilliseconds;
                            sw.Reset();
                        }
                        while (!m_Objects.TryGetValue(id, out obj));
                    }
                }
                if (m_Log.IsDebugEnabled)
                {
                    m_Log.Debug($"WaitForObject result: {obj}");
                }
                return obj;
            });

            return t;
        }
    }
}
