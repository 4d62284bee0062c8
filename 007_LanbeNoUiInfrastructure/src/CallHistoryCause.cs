namespace LanbeNo.Ui.Infrastructure
{
	/// <summary>
	/// Outlining the cause of the generation of a <see cref="ICallHistory"/> entity
	/// </summary>
	/// <remarks>
	/// On the server the cause is defined through the <see cref="CallHistoryLog.Cause"/>, that can additionally hold the Timeout cause
	/// </remarks>
	public enum CallHistoryCause
	{
		/// <summary>
		/// When the cause for the history element is unset
		/// </summary>
		Unknown = 0,

		/// <summary>
		/// When the destination was busy
		/// </summary>
		Busy = 1,

		/// <summary>
		/// When the destination did not answer within the timeout period
		/// </summary>
		NoAnswer = 2,

		/// <summary>
		/// When the user ended the activity at the destination
		/// </summary>
		Activity = 3,

		Normal,

		Cancel,

		Unavailable
	}
}
