namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// The overall states the application can be in
    /// </summary>
    public enum ApplicationState
    {
        /// <summary>
        /// The state is unknown
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// The user is online
        /// </summary>
        Online = 1,

        /// <summary>
        /// The user is offline
        /// </summary>
        Offline = 2,

        /// <summary>
        /// The user is away
        /// </summary>
        Away = 3,

        /// <summary>
        /// The user is busy
        /// </summary>
        Busy = 4,

        /// <summary>
        /// The user does not want to be disturbed
        /// </summary>
        DoNotDisturb = 5,

        /// <summary>
        /// There is a notice for the user
        /// </summary>
        Notice = 6,

        /// <summary>
        /// A call is incoming
        /// </summary>
        CallIncoming = 7,

        /// <summary>
        /// A call is outgoing
        /// </summary>
        CallOutgoing = 8,

        /// <summary>
        /// A call is active
        /// </summary>
        CallActive = 9
    }
}
