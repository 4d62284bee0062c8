/*
 * Line states; aliases share values, so Idle and NotInUse equal Online, Connected equals Busy, and
 * InvalidState equals Unknown.
 */
namespace Welnolin.LanbeNo.Softphone
{
	/// <summary>
	/// SP line state.
	/// </summary>
	[System.ComponentModel.DefaultValue(SPLineState.Unknown)]
	public enum SPLineState
	{
		Offline,
		Online,
		Busy,
		OutOfService,
		Error,
		Unknown,
		Ringing,
		Incoming,
		Outgoing,
		UnsupportedComm,
		ReachedMaxCalls,

		Idle = Online,
		NotInUse = Online,
		Connected = Busy,
		UnReachable = OutOfService,
		InvalidState = Unknown
	}
}
