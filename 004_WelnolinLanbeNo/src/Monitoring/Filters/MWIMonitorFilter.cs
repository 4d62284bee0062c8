namespace Welnolin.LanbeNo.Monitoring.Filters
{
    /// <summary>
    /// Created to filter events from a <see cref="MMWIMonitor"/>.
    /// </summary>
    public sealed class MWIMonitorFilter : MonitorFilter
    {
        /// <summary>
        /// <see cref="MWIMonitorFilter"/> Name.
        /// </summary>
        public new const string NAME = "mwi";

        /// <summary>
        /// [Overrides 'MonitorFilter.FilterName']
        /// The name of this filter
        /// </summary>
        internal override string FilterName => NAME;
    }
}
