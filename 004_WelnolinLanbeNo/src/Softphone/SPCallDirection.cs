namespace Welnolin.LanbeNo.Softphone
{
	/// <summary>
	/// The call direction.
	/// </summary>
	[System.ComponentModel.DefaultValue(SPCallDirection.Unknown)]
	public enum SPCallDirection
	{
		/// <summary>
		/// Inbound
		/// </summary>
		Inbound,
		/// <summary>
		/// Outbound
		/// </summary>
		Outbound,
		/// <summary>
		/// Unknown direction.
		/// </summary>
		Unknown,

		Unspecified = Unknown,
		None = Unknown
	}
}
