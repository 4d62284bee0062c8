/*
 * Base for hotkey managers that keep created hotkeys in a lock-guarded list and publish a copy of
 * it as an array. Only creation and removal write to the list, each under the lock, and each
 * replaces the whole array. Lookups, registration passes and triggering read the current array
 * without locking, so they work on a consistent snapshot while writers run. Subclasses supply
 * hotkey creation and the Supports checks, and they raise ScopeAvailabilityChanged through
 * InvokeScopeAvailabilityChanged.
 */
using System;
using System.Collections.Generic;

namespace Welnolin.Runtime.Platform
{
    internal abstract class _HotKeyManager<T> : RuntimeObject, HotKeyManager
        where T : _HotKey
    {
        private readonly List<T> m_List = new List<T>();

        public event EventHandler ScopeAvailabilityChanged;

        public IReadOnlyList<HotKey> HotKeys => p_Array;

        /// <summary>
        /// The array is replaced, never modified in place, so a reader holding an older array keeps
        /// seeing a fixed set.
        /// </summary>
        protected T[] p_Array = Empty<T>.Array;

        protected _HotKeyManager(RuntimeObjectArgs args) : base(args) { }

        public HotKey CreateHotKey(string label, HotKeyScope scope)
        {
            label.NotNullOrEmpty(nameof(label));

            if (p_Log.IsVerboseEnabled)
                p_Log.Verbose("CreateHotKey({0}, {1})".f(label, scope));

            // The subclass creates the hotkey outside the lock; only the add and the array rebuild
            // are serialized.
            var hotkey = CreateHotKeyInternal(label, scope);

            lock (m_List)
            {
                m_List.Add(hotkey);
                p_Array = m_List.ToArray();
            }

            return hotkey;
        }

        /// <summary>
        /// Returns the first hotkey, in creation order, whose Label is equal by string ==. It
        /// returns null when there is none.
        /// </summary>
        public HotKey GetHotKey(string label)
        {
            if (p_Log.IsVerboseEnabled)
                p_Log.Verbose("GetHotKey(" + label + ")");

            var list = p_Array;

            for (int i = 0, c = list.Length; i < c; i++)
            {
                var item = list[i];

                if (item.Label == label)
                    return item;
            }

            return default(T);
        }

        public abstract bool Supports(KeyModifier modifiers);

        public abstract bool Supports(KeyChar kc);

        public abstract bool Supports(HotKeyScope scope);

        /// <summary>
        /// Counts only hotkeys that were unregistered before this call and whose Register returned
        /// true. Hotkeys that are already registered are skipped.
        /// </summary>
        public int RegisterAll()
        {
            p_Log.Verbose("RegisterAll()");
            var count = 0;

            var list = p_Array;
            for (int i = 0, c = list.Length; i < c; i++)
            {
                var item = list[i];

                if (!item.IsRegistered && item.Register())
                    count++;
            }

            if (p_Log.IsDebugEnabled)
                p_Log.Debug("RegisterAll: count={0}".f(count));

            return count;
        }

        /// <summary>
        /// Unregisters the hotkey first if it is registered, then drops it from the list and
        /// rebuilds the array only if the removal succeeded. It returns false only when no hotkey
        /// has the id.
        /// </summary>
        public bool Remove(int id)
        {
            if (p_Log.IsVerboseEnabled)
                p_Log.Verbose("Remove({0})".f(id));

            T hotkey;

            if ((hotkey = GetHotKey(id)) == null)
            {
                p_Log.Info("unable to remove hotkey with id {0} since it was not found".f(id));
                return false;
            }

            var unregister = false;

            if (hotkey.IsRegistered)
                unregister = hotkey.Unregister();

            bool r;

            lock (m_List)
            {
                if (r = m_List.Remove(hotkey))
                    p_Array = m_List.ToArray();
            }

            p_Log.Info("hotkey with id {0} was {1}unregistered and {2} removed"
              .f(id, unregister ? " " : "not ", r ? " " : "not "));

            return true;
        }

        public bool Trigger(int id)
        {
            if (p_Log.IsVerboseEnabled)
                p_Log.Verbose("Trigger({0})".f(id));

            T hotkey;

            if ((hotkey = GetHotKey(id)) == null)
                return false;

            return true;
        }

        /// <summary>
        /// Returns how many hotkeys both match the label, modifiers and key and report a successful
        /// Trigger with the given token.
        /// </summary>
        public int Trigger(string label, KeyModifier modifiers, KeyChar keyChar, HotKeyUserToken state)
        {
            if (p_Log.IsVerboseEnabled)
                p_Log.Verbose("Trigger({0}, {1}, {2})".f(label, modifiers, keyChar));

            int count = 0;

            var list = p_Array;
            for (int i = 0, c = list.Length; i < c; i++)
            {
                var item = list[i];

                if (item.IsMatch(label, modifiers, keyChar) && item.Trigger(state))
                    count++;
            }

            return count;
        }

        /// <summary>
        /// Mirrors RegisterAll: it counts only hotkeys that were registered and whose Unregister
        /// returned true.
        /// </summary>
        public int UnregisterAll()
        {
            p_Log.Verbose("UnregisterAll()");
            var count = 0;

            var list = p_Array;
            for (int i = 0, c = list.Length; i < c; i++)
            {
                var item = list[i];

                if (item.IsRegistered && item.Unregister())
                    count++;
            }

            if (p_Log.IsDebugEnabled)
                p_Log.Debug("UnregisterAll: count={0}".f(count));

            return count;
        }

        /// <summary>
        /// Linear search of the current snapshot by Id; returns null when nothing matches.
        /// </summary>
        protected T GetHotKey(int id)
        {
            var list = p_Array;

            for (int i = 0, c = list.Length; i < c; i++)
            {
                T hotkey;

                if ((hotkey = list[i]).Id == id)
                    return hotkey;
            }

            return default(T);
        }

        protected void InvokeScopeAvailabilityChanged()
        {
            p_Log.Verbose("InvokeScopeAvailabilityChanged()");

            // Handler exceptions are logged as warnings and not rethrown, so a failing subscriber
            // cannot break the subclass that raised the event.
            try
            {
                ScopeAvailabilityChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception e)
            {
                p_Log.Warn("unhandled exception when invokgin ScopeAvailabilityChanged", e);
            }
        }

        protected abstract T CreateHotKeyInternal(string label, HotKeyScope scope);
    }
}
