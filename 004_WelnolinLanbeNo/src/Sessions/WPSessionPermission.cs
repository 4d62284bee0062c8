/*
 * Session permission codes: session start and stop are 1–2, monitor start is 50, softphone start
 * is 150.
 */
namespace Welnolin.LanbeNo.Sessions
{
	public enum WPSessionPermission
	{
		SessionStart = 1,
		SessionStop = 2,

		MonitorStart	= 50,

		SoftphoneStart = 150,
	}
}
