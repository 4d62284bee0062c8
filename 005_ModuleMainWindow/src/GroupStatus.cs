namespace ModuleMainWindow
{
    /// <summary>
    /// The statuses of a group.
    /// </summary>
    public enum GroupStatus
    {
        /// <summary>
        /// The group is unavailable.
        /// </summary>
        Unavailable = 0,

        /// <summary>
        /// The group is available, user is not logged in.
        /// </summary>
        Available = 1,

        /// <summary>
        /// The group is available and user is logged in.
        /// </summary>
        AvailableAndLoggedIn = 2
    }
}
