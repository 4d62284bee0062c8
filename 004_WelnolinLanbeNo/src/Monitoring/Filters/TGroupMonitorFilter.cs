using Welnolin.LanbeNo.Telephony;
using System.Collections.Generic;

namespace Welnolin.LanbeNo.Monitoring.Filters
{
    /// <summary>
    /// Created to filter events from a <see cref="MTGroupMonitor"/>.
    /// </summary>
    public sealed class TGroupMonitorFilter : MonitorFilter
    {
        /// <summary>
        /// <see cref="TGroupMonitorFilter"/> Name.
        /// </summary>
        public new const string NAME = "telephony-group";

        /// <summary>
        /// Gets or sets the type of <see cref="TGroup"/> the filter should look for.
        /// </summary>
        public TGroupType[] GroupTypes { get; set; }

        /// <summary>
        /// [Overrides 'MonitorFilter.FilterName']
        /// The name of this filter
        /// </summary>
        internal override string FilterName => NAME;

        // [Overrides MonitorFilter]
        // Invoked to create any options if required
        internal override Dictionary<string, string> CreateOptions()
        {
            // With no group types the filter sends no options, which is the same as not narrowing
            // by type.
            if (GroupTypes == null || GroupTypes.Length == 0)
                return null;

            // The types are joined by commas using their enum names, so Foo and Bar give
            // "Foo,Bar".
            var groupTypes = string.Empty;
            for (int i = 0, size = GroupTypes.Length; i < size; i++)
            {
                // A comma goes before every entry except the first, so there is no trailing comma.
                if (i > 0)
                    groupTypes += ",";

                groupTypes += GroupTypes[i].ToString();
            }

            return new Dictionary<string, string>()
            {
                { "groupTypes", groupTypes }
            };
        }
    }
}
