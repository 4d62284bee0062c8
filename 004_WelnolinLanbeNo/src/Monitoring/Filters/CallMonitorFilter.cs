namespace Welnolin.LanbeNo.Monitoring.Filters
{
    /// <summary>
    /// Created to filter events from a <see cref="MCallMonitor"/>.
    /// </summary>
    public sealed class CallMonitorFilter : MonitorFilter
    {
        /// <summary>
        /// <see cref="CallMonitorFilter"/> Name.
        /// </summary>
        public new const string NAME = "call";

        /// <summary>
        /// [Overrides 'MonitorFilter.FilterName']
        /// The name of this filter
        /// </summary>
        internal override string FilterName => NAME;
    }
}
