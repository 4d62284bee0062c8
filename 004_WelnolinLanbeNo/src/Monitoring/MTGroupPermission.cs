/*
 * Group permission codes: Logon is 500 and Logoff is 501.
 */
namespace Welnolin.LanbeNo.Monitoring
{
	public enum MTGroupPermission
	{
		Logon				= 500,
		Logoff				= 501
	}
}
