using System.Collections.Generic;

namespace Welnolin.LanbeNo.Monitoring.Filters
{
    /// <summary>
    /// Created to filter events from a <see cref="MDataWorkspaceMonitor"/>.
    /// </summary>
    public sealed class DataObjectMonitorFilter : MonitorFilter
    {
        /// <summary>
        /// <see cref="DataObjectMonitorFilter"/> Name.
        /// </summary>
        public new const string NAME = "dataobject";

        /// <summary>
        /// Gets the desired object class of this filter.
        /// </summary>
        public readonly string ObjectClass;

        /// <summary>
        /// [Overrides 'MonitorFilter.FilterName']
        /// The name of this filter
        /// </summary>
        internal override string FilterName => NAME;

        public DataObjectMonitorFilter(string @class)
        {
            // An empty class is rejected because it becomes the "class" option the filter sends.
            Constraints.NotNullOrEmpty(@class, nameof(@class));

            ObjectClass = @class;
        }

        // [Overrides MonitorFilter]
        // Invoked to create any options if required
        internal override Dictionary<string, string> CreateOptions()
            => new Dictionary<string, string>()
            {
                { "class", ObjectClass }
            };
    }
}
