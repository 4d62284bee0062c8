/*
 * Keeps a registry of custom actions, each paired with an enabled flag, and runs the enabled
 * actions of a given type against an entity. Public mutators lock the internal list and hand off
 * to private helpers that find entries by a linear ObjectId search. Because each path that inserts
 * first looks the id up, the list holds at most one entry per ObjectId. Reads return copies taken
 * under the lock. Execute snapshots its actions and then runs them with the lock released, so
 * changes made meanwhile do not affect the current pass.
 */
namespace Welnolin.LanbeNo {
    using System;
    using System.Collections;
    using System.Collections.Generic;

    public sealed class CustomActionBroker : IReadOnlyCollection<CustomActionBroker.Entry> {

        /// <summary>
        /// Entries are immutable; the broker changes an action's state by writing a new Entry into
        /// the same list slot.
        /// </summary>
        public struct Entry {
            public readonly ICustomAction Action;
            public readonly bool IsEnabled;

            internal Entry(ICustomAction action, bool isEnabled) {
                Action = action;
                IsEnabled = isEnabled;
            }

            public override string ToString() {
                return Action?.ToString() + " IsEnabled=" + IsEnabled.ToString();
            }
        }

        readonly LogWriter m_Log;
        /// <summary>
        /// Public methods lock this list itself before using it, and the private helpers other than
        /// GetEnabledForType assume the caller already holds that lock.
        /// </summary>
        readonly IList<Entry> m_List = new List<Entry>();

        public int Count {
            get { return m_List.Count; }
        }

        internal CustomActionBroker(LogWriter log) {
            Constraints.NotNull(log, "log");
            m_Log = log;
        }

        #region Add/Enable/Disable/Execute/Remove functions

        public void Add(ICustomAction action) {
            Constraints.NotNull(action, "action");
            if (m_Log.IsVerboseEnabled)
                m_Log.Verbose($"{nameof(Add)}({action})");
            lock (m_List)
                AddInternal(action);
        }

        /// <summary>
        /// The whole batch is added under one lock, so other locked readers see either none of it
        /// or all of it.
        /// </summary>
        public void Add(IReadOnlyList<ICustomAction> actions) {
            Constraints.NotNull(actions, "actions");
            if (m_Log.IsVerboseEnabled)
                m_Log.Verbose($"{nameof(Add)}({actions})");
            lock (m_List)
                for (int i = 0, n = actions.Count; i < n; i++)
                    AddInternal(actions[i]);
        }

        public void Clear() {
            m_Log.Verbose($"{nameof(Clear)}()");
            lock (m_List)
                m_List.Clear();
        }

        /// <summary>
        /// Returns false when no entry has that id; unlike the ICustomAction overload, it never
        /// registers anything.
        /// </summary>
        public bool Disable(string objectId) {
            Constraints.NotNullOrEmpty(objectId, "objectId");
            if (m_Log.IsVerboseEnabled)
                m_Log.Verbose($"{nameof(Disable)}({objectId})");
            lock (m_List)
                return SetInternal(objectId, false);
        }

        /// <summary>
        /// An action that is not yet registered is added in the disabled state. When an entry with
        /// the same ObjectId exists, only its flag changes, and the stored action object is kept
        /// rather than the one passed in.
        /// </summary>
        public void Disable(ICustomAction action) {
            Constraints.NotNull(action, "action");
            if (m_Log.IsVerboseEnabled)
                m_Log.Verbose($"{nameof(Disable)}({action})");
            lock (m_List) {
                if (!SetInternal(action.ObjectId, false))
                    m_List.Add(new Entry(action, false));
            }
        }

        public bool Enable(string objectId) {
            Constraints.NotNullOrEmpty(objectId, "objectId");
            if (m_Log.IsVerboseEnabled)
                m_Log.Verbose($"{nameof(Enable)}({objectId})");
            lock (m_List)
                return SetInternal(objectId, true);
        }

        /// <summary>
        /// Same rules as Disable(ICustomAction): an unregistered action is added already enabled,
        /// and an existing entry keeps its stored action object.
        /// </summary>
        public void Enable(ICustomAction action) {
            Constraints.NotNull(action, "action");
            if (m_Log.IsVerboseEnabled)
                m_Log.Verbose($"{nameof(Enable)}({action})");
            lock (m_List) {
                if (!SetInternal(action.ObjectId, true))
                    m_List.Add(new Entry(action, true));
            }
        }

        /// <summary>
        /// Actions whose ShouldExecute returns false are skipped. ShouldExecute is called outside
        /// the try, so an exception it throws leaves Execute. An exception from Execute itself is
        /// only logged as a warning and leaves the result unchanged.
        /// </summary>
        public WPResult Execute(CustomActionType type, IEntity entity) {
            Constraints.NotNull(entity, "entity");
            if (m_Log.IsVerboseEnabled)
                m_Log.Verbose($"{nameof(Execute)}({type}, {entity})");
            // Snapshot taken under the lock; the actions below run with the lock released.
            var list = GetEnabledForType(type);
            var result = WPResult.NoOperation;
            for (int i = 0, n = list.Count; i < n; i++) {
                var action = list[i];
                if (!action.ShouldExecute(entity))
                    continue;
                try {
                    var newResult = action.Execute(entity);
                    // A result that tests false replaces the running result. A passing result only
                    // turns NoOperation into Success. For example, success, then failure F, then
                    // success gives F.
                    if (!newResult) {
                        result = newResult;
                    } else if (result.Code == ErrorCode.NoOperation)
                        result = WPResult.Success;
                } catch (Exception ex) {
                    m_Log.Warn($"unhandled exception when attempting to execute action {action} for type {type}", ex);
                }
            }
            return result;
        }

        [TODO]
        public IReadOnlyList<Entry> GetAll() {
            lock (m_List)
                return new List<Entry>(m_List);
        }

        [TODO]
        public IEnumerator<Entry> GetEnumerator() {
            return GetAll().GetEnumerator();
        }

        /// <summary>
        /// Includes disabled entries as well as enabled ones. The list is allocated only on the
        /// first match, and Empty&lt;Entry&gt;.ReadOnlyList is returned when nothing matches.
        /// </summary>
        public IReadOnlyList<Entry> GetForType(CustomActionType type) {
            List<Entry> result = null;
            lock (m_List) {
                for (int i = 0, n = m_List.Count; i < n; i++) {
                    var entry = m_List[i];
                    if (entry.Action.ActionType == type) {
                        if (result == null)
                            result = new List<Entry>();
                        result.Add(entry);
                    }
                }
            }
            return result ?? Empty<Entry>.ReadOnlyList;
        }

        public bool Remove(string objectId) {
            Constraints.NotNullOrEmpty(objectId, "objectId");
            if (m_Log.IsVerboseEnabled)
                m_Log.Verbose($"{nameof(Remove)}({objectId})");
            lock (m_List)
                return RemoveInternal(objectId);
        }

        public bool Remove(ICustomAction action) {
            Constraints.NotNull(action, "action");
            if (m_Log.IsVerboseEnabled)
                m_Log.Verbose($"{nameof(Remove)}({action})");
            lock (m_List)
                return RemoveInternal(action.ObjectId);
        }

        /// <summary>
        /// Counts only the ids actually found. An id repeated in the input is removed and counted
        /// once, because the second lookup finds nothing.
        /// </summary>
        public int Remove(IReadOnlyList<ICustomAction> actions) {
            Constraints.NotNull(actions, "actions");
            if (m_Log.IsVerboseEnabled)
                m_Log.Verbose($"{nameof(Remove)}({actions})");
            var result = 0;
            lock (m_List) {
                for (int i = 0, n = actions.Count; i < n; i++) {
                    if (RemoveInternal(actions[i].ObjectId))
                        result++;
                }
            }
            return result;
        }

        #endregion
        #region Private Functions

        /// <summary>
        /// A new action starts disabled. Re-adding an existing ObjectId swaps in the new action
        /// object but keeps the old enabled flag.
        /// </summary>
        private void AddInternal(ICustomAction action) {
            var index = IndexOf(action.ObjectId);
            if (index < 0) {
                m_List.Add(new Entry(action, false));
                return;
            }
            var entry = m_List[index];
            m_List[index] = new Entry(action, entry.IsEnabled);
        }

        /// <summary>
        /// Takes its own lock, which is why Execute calls it without holding one.
        /// </summary>
        private IReadOnlyList<ICustomAction> GetEnabledForType(CustomActionType type) {
            List<ICustomAction> result = null;
            lock (m_List) {
                for (int i = 0, n = m_List.Count; i < n; i++) {
                    var entry = m_List[i];
                    if (entry.IsEnabled && entry.Action.ActionType == type) {
                        if (result == null)
                            result = new List<ICustomAction>();
                        result.Add(entry.Action);
                    }
                }
            }
            return result ?? Empty<ICustomAction>.ReadOnlyList;
        }

        /// <summary>
        /// Linear scan that compares ids with ordinal string equality and returns the first match,
        /// or -1 when none is found.
        /// </summary>
        private int IndexOf(string objectId) {
            for (int i = 0, n = m_List.Count; i < n; i++) {
                if (m_List[i].Action.ObjectId == objectId)
                    return i;
            }
            return -1;
        }

        private bool RemoveInternal(string objectId) {
            var index = IndexOf(objectId);
            if (index < 0)
                return false;
            m_List.RemoveAt(index);
            return true;
        }

        /// <summary>
        /// The entry is rebuilt because its fields are readonly; the stored action is carried over
        /// unchanged.
        /// </summary>
        private bool SetInternal(string objectId, bool isEnabled) {
            var index = IndexOf(objectId);
            if (index < 0)
                return false;
            m_List[index] = new Entry(m_List[index].Action, isEnabled);
            return true;
        }

        #endregion

        /// <summary>
        /// Callers must use the generic enumerator, since enumerating through the non-generic
        /// IEnumerable interface throws NotSupportedException.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator() {
            throw new NotSupportedException();
        }
    }
}
