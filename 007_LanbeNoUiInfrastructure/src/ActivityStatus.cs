namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// The types of states an activity can take.
    /// </summary>
    public enum ActivityStatus
    {
        /// <summary>
        /// Currently not active and set in the past.
        /// </summary>
        Passed = 0,

        /// <summary>
        /// Active now and not read-only.
        /// </summary>
        Active = 1,

        /// <summary>
        /// Active now but user can't change things.
        /// </summary>
        ActiveReadOnly = 2,

        /// <summary>
        /// Not active but published for future.
        /// </summary>
        Future = 3,

        /// <summary>
        /// Not active but published for future and user can't change things.
        /// </summary>
        FutureReadOnly = 4,

        NotAvailable,

        Ready,

        Waiting
    }
}
