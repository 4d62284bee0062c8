/*
 * Presence permission code; its only member, PresenceClear, is 800.
 */
namespace Welnolin.LanbeNo.Monitoring
{
	public enum MPresencePermission
	{
		PresenceClear		= 800
	}
}
