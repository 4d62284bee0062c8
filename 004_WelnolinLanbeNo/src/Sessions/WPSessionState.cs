/*
 * Session states; the declared default is Unknown, value 4, while zero is Init, which is also
 * named Idle.
 */
namespace Welnolin.LanbeNo.Sessions
{
	/// <summary>
	/// Session state.
	/// </summary>
	[System.ComponentModel.DefaultValue(WPSessionState.Unknown)]
	public enum WPSessionState
	{
		Init,
		Active,
		Destroyed,
		PendingTermination,
		Unknown,
		Invalid,

		Idle = Init
	}
}
