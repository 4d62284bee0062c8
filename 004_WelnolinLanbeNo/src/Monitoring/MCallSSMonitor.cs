/*
 * Declares a monitor type that has only its type name and constructor, sharing the call-monitor
 * permission type.
 */
namespace Welnolin.LanbeNo.Monitoring {

	public sealed class MCallSSMonitor : MMonitorBase<MCallMonitorPermission> {
		public const string NAME = "MCallSSMonitor";

		public override string ObjectType => NAME;

		internal MCallSSMonitor(LogWriter log, WPContext cx) : base(log, cx) {
		}//cctor
	}//sealed class
}
