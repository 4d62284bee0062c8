namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Identifies one receiver of device monitor indications.
    /// </summary>
    public interface IDeviceMonitorSubscriber
    {
        /// <summary>
        ///     Specified by the service, currently the VIF monitor is using a combination of
        ///     app, device and appinstance id, and the value is coupled with the name of the eventhandler to expect
        ///     to recieve incoming events addressed to this subscriber
        /// </summary>
        string SubscriberId { get; }
    }
}
