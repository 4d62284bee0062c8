namespace Welnolin.LanbeNo.Softphone
{
	/// <summary>
	/// SP call recording state.
	/// </summary>
	public enum SPCallRecordingState
	{
		/// <summary>
		/// None is 0 and means no recording.
		/// </summary>
		None,
		Active,
		Suspended,
		Resumed,
		Stopped,
		Unavailable,
		Unknown,
		InitStarted,
		StartFailed,
		FinishStarted
	}
}
