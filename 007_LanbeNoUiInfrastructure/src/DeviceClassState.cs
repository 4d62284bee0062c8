namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// DeviceClasses representing states
    /// </summary>
    public enum DeviceClassState
    {
        /// <summary>
        /// The device class is offline
        /// </summary>
        Offline = 0,

        /// <summary>
        /// The device class is online
        /// </summary>
        Online,


        /// <summary>
        /// The device class has redirect
        /// </summary>
        Diverted,

        Unknown
    }

}
