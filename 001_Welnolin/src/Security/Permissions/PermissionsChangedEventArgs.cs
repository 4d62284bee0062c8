/*
 * Event data for a permission change, carrying the full list of permissions, with a count, a
 * membership test and a comma-joined rendering.
 */
using System;
using System.Collections.Generic;

namespace Welnolin.Security.Permissions
{
    [TODO("support for detecting if the permissions was added or removed individually")]
    public sealed class PermissionsChangedEventArgs<T> : EventArgs
        where T : struct, IComparable
    {
        private readonly IReadOnlyList<T> m_List;

        public int Count => m_List.Count;

        internal PermissionsChangedEventArgs(IReadOnlyList<T> list)
        {
            list.NotNull(nameof(list));
            m_List = list;
        }

        /// <summary>
        /// Linear scan using CompareTo equal to 0, not Equals, to decide membership.
        /// </summary>
        public bool Contains(T permission)
        {
            for (int i = 0, c = m_List.Count; i < c; i++)
                if (m_List[i].CompareTo(permission) == 0)
                    return true;

            return false;
        }

        /// <summary>
        /// Joins the items with "," and no spaces; an empty list gives an empty string.
        /// </summary>
        public override string ToString()
        {
            var result = string.Empty;

            for (int i = 0, c = m_List.Count; i < c; i++)
            {
                if (i > 0)
                    result += ",";
                result += m_List[i].ToString();
            }

            return result;
        }
    }
}
