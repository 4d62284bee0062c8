/*
 * Call-monitor permission codes; MakeCall and MakeCall_CallerUri share SPPermission's numbers.
 */
namespace Welnolin.LanbeNo.Monitoring
{
	public enum MCallMonitorPermission
	{
		MakeCall			= 100,
		MakeCall_CallerUri	= 114,
		CreateCallProfile	= 119,
	}
}
