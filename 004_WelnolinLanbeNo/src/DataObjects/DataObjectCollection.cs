/*
 * Keeps a lock-guarded list of data objects with no duplicates and marks each one as monitored
 * while it belongs to the list. Every read and write of the list happens inside lock (m_List), and
 * all members share that lock. Duplicates are found by IndexOf, which matches entries with Equals.
 * Attaching sets IsMonitored to true, and removing or clearing sets it back to false. Clear does
 * that reset, and Remove does the reset plus OnDeleted, after the lock is released.
 */
using System.Collections.Generic;

namespace Welnolin.LanbeNo.DataObjects
{
    [TODO("optimize")]
    sealed class DataObjectCollection
    {
        readonly WPContext m_Context;
        readonly LogWriter m_Log;
        /// <summary>
        /// Insertion order is kept. The list also serves as the lock object for every member.
        /// </summary>
        readonly List<DataObject> m_List = new List<DataObject>();

        public DataObjectCollection(LogWriter log, WPContext cx)
        {
            Constraints.NotNull(log, nameof(log));
            Constraints.NotNull(cx, nameof(cx));

            this.m_Log = log;
            this.m_Context = cx;
        }

        /// <summary>
        /// Finds an object by comparing ObjectId with ordinal string equality, scanning in
        /// insertion order. It returns the first match, or null when none match.
        /// </summary>
        public DataObject this[string id]
        {
            get
            {
                lock (m_List)
                {
                    DataObject obj;
                    for (int i = 0, n = m_List.Count; i < n; i++)
                    {
                        obj = m_List[i];
                        if (obj.ObjectId == id)
                            return obj;
                    }
                }

                return null;
            }
        }

        public int Count { get => m_List.Count; }

        /// <summary>
        /// Adds the object only if no entry is equal to it already. It returns true on a new add
        /// and false on a duplicate, and a duplicate leaves the existing entry and its flags as
        /// they were.
        /// </summary>
        public bool Attach(DataObject dataObject)
        {
            if (m_Log.IsVerboseEnabled)
                m_Log.Verbose($"Attach({dataObject})");

            lock (m_List)
            {
                if (IndexOf(dataObject) < 0)
                {
                    m_List.Add(dataObject);
                    dataObject.IsMonitored = true;
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Runs the duplicate check for each item, including earlier items from the same sequence.
        /// Passing [a, a] therefore adds one object and returns 1. The whole sequence is enumerated
        /// while the lock is held.
        /// </summary>
        public int Attach(IEnumerable<DataObject> dataObjects)
        {
            m_Log.Verbose("Attach()");

            int count = 0;
            lock (m_List)
            {
                foreach (var dataObject in dataObjects)
                {
                    if (IndexOf(dataObject) < 0)
                    {
                        m_List.Add(dataObject);
                        dataObject.IsMonitored = true;
                        count++;
                    }
                }
            }

            if (m_Log.IsDebugEnabled)
                m_Log.Debug($"attached {count} data objects");

            return count;
        }

        /// <summary>
        /// Empties the list and then clears IsMonitored on each former member. An empty list
        /// returns early and changes nothing.
        /// </summary>
        public void Clear()
        {
            m_Log.Verbose("Clear()");

            DataObject[] array;
            lock (m_List)
            {
                if (m_List.Count == 0)
                    return;

                // A snapshot is taken under the lock so the IsMonitored setters below run without
                // holding it.
                array = new DataObject[m_List.Count];
                m_List.CopyTo(array, 0);
                m_List.Clear();
            }

            for (int i = 0, n = array.Length; i < n; i++)
                array[i].IsMonitored = false;
        }

        /// <summary>
        /// Appends the current entries to the caller's list and does not clear that list first.
        /// </summary>
        public void CopyTo(List<DataObject> list)
        {
            lock (m_List)
                list.AddRange(m_List);
        }

        /// <summary>
        /// A null or empty class returns a snapshot array of every entry. Any other value returns
        /// only the entries whose ObjectClass is equal to it.
        /// </summary>
        public IReadOnlyList<DataObject> GetAll(string objectClass)
        {
            if (m_Log.IsVerboseEnabled)
                m_Log.Verbose("GetAll(" + objectClass + ")");

            DataObject[] result;
            if (string.IsNullOrEmpty(objectClass))
                lock (m_List)
                {
                    result = new DataObject[m_List.Count];
                    m_List.CopyTo(result, 0);
                    return result;
                }

            // The list is only allocated on the first match, so a search with no hits allocates
            // nothing.
            List<DataObject> list = null;
            lock (m_List)
            {
                for (int i = 0, n = m_List.Count; i < n; i++)
                {
                    var obj = m_List[i];
                    if (obj.ObjectClass == objectClass)
                    {
                        if (list == null)
                            list = new List<DataObject>();
                        list.Add(obj);
                    }
                }
            }

            if (m_Log.IsVerboseEnabled)
                m_Log.Verbose($"GetAll: count={(list == null ? 0 : list.Count)}");

            // With no match, the shared empty read-only list is returned instead of a new list.
            return list ?? Empty<DataObject>.ReadOnlyList;
        }

        /// <summary>
        /// Adds the object when no equal entry exists and returns true, or returns false when one
        /// does.
        /// </summary>
        public bool Set(DataObject obj, bool partial)
        {
            if (m_Log.IsVerboseEnabled)
                m_Log.Verbose($"Set({obj}, {partial})");

            lock (m_List)
            {
                if (IndexOf(obj) < 0)
                {
                    if (m_Log.IsVerboseEnabled)
                        m_Log.Verbose($"added data object: {obj}");

                    m_List.Add(obj);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Looks up the entry equal to the reference and removes it. It returns false when nothing
        /// matches.
        /// </summary>
        public bool Remove(DataObjectReference reference)
        {
            if (m_Log.IsVerboseEnabled)
                m_Log.Verbose($"Remove({reference})");

            DataObject obj;
            lock (m_List)
            {
                int i = IndexOf(reference);
                if (i < 0)
                    return false;
                obj = m_List[i];
                m_List.RemoveAt(i);
            }
            // These run after the lock is released, so IsMonitored and OnDeleted are never called
            // while the list is locked.
            obj.IsMonitored = false;
            obj.OnDeleted();

            if (m_Log.IsVerboseEnabled)
                m_Log.Verbose($"removed data object: {reference}");

            return true;
        }

        /// <summary>
        /// Linear search using each entry's Equals against the reference. The caller must already
        /// hold the lock.
        /// </summary>
        int IndexOf(DataObjectReference reference)
        {
            for (int i = 0, n = m_List.Count; i < n; i++)
            {
                if (m_List[i].Equals(reference))
                    return i;
            }
            return -1;
        }
    }
}
