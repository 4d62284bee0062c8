namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Enum for Availability Texts
    /// </summary>
    public enum AggregatedAvailability
    {
        /// <summary>
        /// Default offline state
        /// </summary>
        Grey = 0,

        /// <summary>
        /// Available state and no busy device
        /// </summary>
        Green = 1,

        /// <summary>
        /// Available state with busy device
        /// </summary>
        Yellow = 2,

        /// <summary>
        /// Busy State
        /// </summary>
        Red = 3
    }
}
