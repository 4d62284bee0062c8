/*
 * Holds a list of permission values and checks membership by CompareTo equality, either as a bool
 * (HasAccess) or by throwing a SecurityException (Demand). Update replaces the list and, only if
 * PermissionsChanged has a subscriber, collects the added and removed values and raises the event
 * with them.
 */
using Welnolin.Security.Permissions;
using System.Collections.Generic;
using System.Security;
using System.Text;

namespace Welnolin.LanbeNo.Security
{
    abstract class WPACL
    {
        protected WPACL() { }
    }

    sealed class WPACL<T> : AccessControlList<T> where T : struct, System.IComparable
    {
        /// <summary>
        /// Shared empty instance; the constructor turns its null argument into an empty read-only
        /// list.
        /// </summary>
        public static readonly WPACL<T> Empty = new WPACL<T>(null);

        #region Fields

        private IReadOnlyList<T> m_List;

        #endregion Fields

        #region Events

        public event System.EventHandler<PermissionsChangedEventArgs<T>> PermissionsChanged;

        #endregion Events

        #region Constructors

        public WPACL(IReadOnlyList<T> list)
        {
            // A null list becomes empty, so the lookups below need no null checks.
            m_List = list ?? Empty<T>.ReadOnlyList;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Linear scan that returns on the first match; with no match it throws and names the
        /// missing permission.
        /// </summary>
        public void Demand(T permission)
        {
            for (int i = 0, n = m_List.Count; i < n; i++)
            {
                if (m_List[i].CompareTo(permission) == 0) { return; }
            }

            throw new SecurityException("access denied for permission:" + permission);
        }

        public IReadOnlyList<T> GetPermissions()
        {
            return m_List;
        }

        public bool HasAccess(T permission)
        {
            for (int i = 0, n = m_List.Count; i < n; i++)
            {
                if (m_List[i].CompareTo(permission) == 0) { return true; }
            }

            return false;
        }

        public override string ToString()
        {
            var sb = new StringBuilder();

            for (int i = 0, n = m_List.Count; i < n; i++)
            {
                if (i > 0) { sb.Append(','); }

                sb.Append(m_List[i]);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Example: current [A, B] and new [B, C] raise one event with [C, A], added values first,
        /// then removed ones. With no subscriber no difference is computed; an equal set raises
        /// nothing. The list is stored as given, so it must not be null.
        /// </summary>
        public void Update(WPObject<T> owner, IReadOnlyList<T> list)
        {
            List<T> list2 = null;

            // The handler is read once, so the null check and the raise use the same delegate.
            var eventHandler = PermissionsChanged;

            if (eventHandler != null)
            {
                for (int i = 0, n = list.Count; i < n; i++)
                {
                    var value = list[i];

                    if (HasAccess(value) == false)
                    {
                        if (list2 == null) { list2 = new List<T>(); }

                        list2.Add(value);
                    }
                }

                for (int i = 0, n = m_List.Count; i < n; i++)
                {
                    var value = m_List[i];

                    if (list.Contains(value) == false)
                    {
                        if (list2 == null) { list2 = new List<T>(); }

                        list2.Add(value);
                    }
                }
            }

            // The new list is stored before the event fires, so handlers already see the new
            // permissions.
            m_List = list;

            if (list2 == null) { return; }

            eventHandler(owner, new PermissionsChangedEventArgs<T>(list2));
        }

        #endregion Methods
    }
}
