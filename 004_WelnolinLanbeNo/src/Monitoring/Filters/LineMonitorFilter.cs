namespace Welnolin.LanbeNo.Monitoring.Filters
{
    /// <summary>
    /// Created to filter events from a <see cref="MLineMonitor"/>.
    /// </summary>
    public sealed class LineMonitorFilter : MonitorFilter
    {
        /// <summary>
        /// <see cref="LineMonitorFilter"/> Name.
        /// </summary>
        public new const string NAME = "line";

        /// <summary>
        /// [Overrides 'MonitorFilter.FilterName']
        /// The name of this filter
        /// </summary>
        internal override string FilterName => NAME;
    }
}
