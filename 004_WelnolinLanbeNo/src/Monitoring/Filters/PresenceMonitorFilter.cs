namespace Welnolin.LanbeNo.Monitoring.Filters
{
    /// <summary>
    /// Created to filter events from a <see cref="MPresenceMonitor"/>.
    /// </summary>
    public sealed class PresenceMonitorFilter : MonitorFilter
    {
        /// <summary>
        /// <see cref="PresenceMonitorFilter"/> Name.
        /// </summary>
        public new const string NAME = "presence";

        /// <summary>
        /// [Overrides 'MonitorFilter.FilterName']
        /// The name of this filter
        /// </summary>
        internal override string FilterName => NAME;
    }
}
