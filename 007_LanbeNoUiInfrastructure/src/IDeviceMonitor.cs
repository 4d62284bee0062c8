using Welnolin.LanbeNo.Softphone;
using System.Collections.Generic;
using System.ComponentModel;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Monitors this client's device and keeps the subscribers that receive indications from the
    /// service.
    /// </summary>
    public interface IDeviceMonitor : INotifyPropertyChanged, System.IDisposable
    {
        OnlineState OnlineStatus { get; }

        SPLineState LineState { get; set; }

        /// <summary>
        ///     The routing address of this client
        /// </summary>
        string Address { get; }



        /// <summary>
        /// Use RegisterSubscriber and UnRegisterSubscriber to change who receives indications.
        /// </summary>
        IList<IDeviceMonitorSubscriber> Subscribers { get; }

        /// <summary>
        ///     Is the user/session of this app registered to listen for indications coming in from the service
        /// </summary>
        /// <param name="subscriberId">Service specific value that identifies the individual object subscribing for notifications</param>
        /// <returns>True if the user is listening for incoming indications</returns>
        bool IsSubscribing(string subscriberId);

        /// <summary>
        ///     Tells the service who is listening for indications
        /// </summary>
        /// <param name="subscriberId">A identity specified by the service, in VIF this would be a unique app and user instance id</param>
        void RegisterSubscriber(string subscriberId);

        /// <summary>
        ///     Remove subscriber as a recipient of service specific indications
        /// </summary>
        /// <param name="subscriberId"></param>
        void UnRegisterSubscriber(string subscriberId);
    }
}
