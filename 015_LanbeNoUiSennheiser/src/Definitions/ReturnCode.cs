namespace LanbeNo.Ui.Sennheiser.Definitions
{
    /// <summary>
    /// Values run 0 to 12 in declared order and must match the numbers on the wire, so members must
    /// not be reordered or inserted.
    /// </summary>
    public enum ReturnCode
    {
        /// <summary>
        /// Operation succeeded
        /// </summary>
        Success,

        /// <summary>
        /// Operation failed (for specific reason)
        /// </summary>
        Failed,

        /// <summary>
        /// Operation busy
        /// </summary>
        Busy,

        /// <summary>
        /// Operation cancelled
        /// </summary>
        Cancelled,

        /// <summary>
        /// Invalid message format
        /// </summary>
        InvalidMessage,

        /// <summary>
        /// Invalid client Id (SFID), non-existent
        /// </summary>
        InvalidClientId,

        /// <summary>
        /// Invalid request Id (ReqID)
        /// </summary>
        InvalidRequestId,

        /// <summary>
        /// Network not available
        /// </summary>
        NetworkNotAvailable,

        /// <summary>
        /// Client (SF) is not registered (registration failed)
        /// </summary>
        ClientNotRegistered,

        /// <summary>
        /// Redial operation failed
        /// </summary>
        RedialFailed,

        /// <summary>
        /// Off hook operation failed
        /// </summary>
        OffHookFailed,

        /// <summary>
        /// Call does not exist (not found in call list)
        /// </summary>
        CallNotFound,

        /// <summary>
        /// SF already registered! Registration failed (performed with previous version of SDK).
        /// </summary>
        SFAlreadyRegistered,

        /// <summary>
        /// Operation timed out (and cancelled internally)
        /// </summary>
        Timeout = 0x10000
    }
}
