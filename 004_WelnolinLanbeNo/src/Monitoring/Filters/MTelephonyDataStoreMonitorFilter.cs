namespace Welnolin.LanbeNo.Monitoring.Filters
{
    /// <summary>
    /// Created to filter events from a <see cref="MTelephonyDataStoreMonitor"/>.
    /// </summary>
    public sealed class MTelephonyDataStoreMonitorFilter : MonitorFilter
    {
        /// <summary>
        /// [Overrides 'MonitorFilter.FilterName']
        /// The name of this filter
        /// </summary>
        internal override string FilterName => "telephony-data-store";
    }
}
