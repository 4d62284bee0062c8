namespace Welnolin.LanbeNo.DataObjects
{
    /// <summary>
    /// Represents arguments from <see cref="DataObject.PermissionsChanged"/>.
    /// </summary>
    public sealed class DataObjectPermissionsChangedEventArgs
    {
        /// <summary>
        /// Gets the new ACL definition.
        /// </summary>
        public readonly DataObjectPermissions NewACL;

        /// <summary>
        /// Gets the old ACL definition.
        /// </summary>
        public readonly DataObjectPermissions OldACL;

        /// <summary>
        /// <see cref="DataObjectPermissionsChangedEventArgs"/> Constructor.
        /// </summary>
        internal DataObjectPermissionsChangedEventArgs(DataObject dataObject, DataObjectPermissions oldACL, DataObjectPermissions newACL)
        {
            // The object argument is not stored; only the two ACLs are kept, and either one may be
            // null.
            OldACL = oldACL;
            NewACL = newACL;
        }
    }
}
