/*
 * Generic permission list; enum types satisfy the struct and IComparable constraints. Demand and
 * HasAccess each check one permission, and PermissionsChanged reports changes.
 */
using System;
using System.Collections.Generic;

namespace Welnolin.Security.Permissions
{
    public interface AccessControlList<T> where T : struct, IComparable
    {
        event EventHandler<PermissionsChangedEventArgs<T>> PermissionsChanged;
        void Demand(T permission);
        IReadOnlyList<T> GetPermissions();
        bool HasAccess(T permission);
    }
}
