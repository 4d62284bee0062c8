/*
 * Monitor contract that adds its MMasterMonitor and current MonitorState to IObject.
 */
namespace Welnolin.LanbeNo.Monitoring
{
	public interface MMonitorBase : IObject
	{
		MMasterMonitor Master
		{
			get;
		}
		MonitorState State
		{
			get;
		}
	}
}
