/*
 * Line-monitor permission codes; MakeCall, PickCall and MoveCall share SPPermission's numbers.
 */
using System;

namespace Welnolin.LanbeNo.Monitoring
{
	public enum MLineMonitorPermission
	{
		ExtendedInfo = 113,
		MakeCall = 100,
		PickCall = 105,
		[WPToken.Object("MLineMonitor", 3)]
		MoveCall = 121
	}
}
