/*
 * Callback that receives a parent MMonitor and an MMonitorBase monitor.
 */
namespace Welnolin.LanbeNo.Monitoring
{
	public delegate void MMonitorDelegate(MMonitor parent, MMonitorBase monitor);
}
