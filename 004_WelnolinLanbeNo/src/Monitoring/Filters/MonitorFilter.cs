using Welnolin.LanbeNo.Schema.Monitoring;
using System.Collections.Generic;

namespace Welnolin.LanbeNo.Monitoring.Filters
{
    /// <summary>
    /// Represents a filter that be used with monitors.
    /// </summary>
    public abstract class MonitorFilter
    {
        /// <summary>
        /// The name of this filter
        /// </summary>
        internal abstract string FilterName { get; }

        /// <summary>
        /// Invoked to create additional options if required
        /// </summary>
        internal virtual Dictionary<string, string> CreateOptions() => null;

        /// <summary>
        /// Creates a <see cref="Schema.Monitoring.MonitorFilter"/> from this instance
        /// </summary>
        internal Schema.Monitoring.MonitorFilter CreateSchemaMonitorFilter()
            => new Schema.Monitoring.MonitorFilter()
            {
                Name = FilterName,
                Options = CreateOptions()
            };
    }
}
