using Welnolin.LanbeNo.DataObjects.Classes;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Indicates the result of a health check in its localized human readable form
    /// </summary>
    public enum HealthStatus
    {
        /// <summary>
        /// The system is not checked or the loaded health object is still empty
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Everything is ok
        /// </summary>
        Ok,

        Information,

        /// <summary>
        /// The status is not Ok but inside the acceptable range are still operable
        /// </summary>
        Warning,

        /// <summary>
        /// The status is not Ok and the system is outside the operable range
        /// </summary>
        Error,

        /// <summary>
        /// The status is connecting to the external device failed completely
        /// </summary>
        Critical,
        
        /// <summary>
        /// The check is disabled and cannot be used to determine the real health status of the system, 
        /// well known causes is either a disabled or not enabled interface at the target
        /// </summary>
        Disabled
    }

}
