using Welnolin.LanbeNo.Connections;
using Welnolin.LanbeNo.Schema;
using Welnolin.LanbeNo.Schema.Telephony;

namespace Welnolin.LanbeNo.Monitoring
{
    /// <summary>
    /// Represents a group.
    /// </summary>
    public sealed class MTGroupSSMonitor : MMonitorBase<MTGroupPermission>
    {
        /// <summary>
        /// <see cref="MTGroupSSMonitor"/> Monitor Name.
        /// </summary>
        public new const string NAME = "MTGroupSSMonitor";

        /// <summary>
        /// [Overrides 'object.ObjectType']
        /// Gets the type of this instance in the form of a <see cref="string"/>.
        /// </summary>
        public override string ObjectType => NAME;

        /// <summary>
        /// <see cref="MTGroupSSMonitor"/> Constructor.
        /// </summary>
        internal MTGroupSSMonitor(LogWriter log, WPContext cx) : base(log, cx) { }
    }
}
