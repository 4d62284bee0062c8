using System.Threading.Tasks;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Manages device monitors keyed by address. Subscribers share the monitor for an address.
    /// </summary>
    public interface IMonitorService
    {
        /// <summary>
        /// Returns the monitor for the address and creates it on first subscription.
        /// </summary>
        Task<IDeviceMonitor> Subscribe(string address, string subscriberId);

        /// <summary>
        /// Removes the subscriber based on the specified identity.
        /// </summary>
        /// <param name="address"></param>
        /// <param name="subscriberId">Ignored! Only one monitor per address allowed; Users are shared.</param>
        void Unsubscribe(string address, string subscriberId);

        /// <summary>
        /// Removes all monitors and subscriptions.
        /// </summary>
        void Clear();
    }
}
