namespace Welnolin.LanbeNo.Softphone
{
	/// <summary>
	/// Call Hold intent.
	/// </summary>
	[System.ComponentModel.DefaultValue(HoldIntent.Unknown)]
	public enum HoldIntent
	{
		/// <summary>
		/// Implicit is 0 and is the numeric default.
		/// </summary>
		Implicit,
		Hold,
		UnHold,
		Transfer,
		Unknown
	}
}
