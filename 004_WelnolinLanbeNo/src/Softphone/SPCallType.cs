namespace Welnolin.LanbeNo.Softphone
{
	/// <summary>
	/// The call type in the active call type.
	/// </summary>
	[System.ComponentModel.DefaultValue(SPCallType.Unknown)]
	public enum SPCallType
	{
		/// <summary>
		/// Values are explicit; 0 is Unknown.
		/// </summary>
		Unknown		= 0,
		Softphone	= 1,
		Monitor		= 2,
		Group		= 3,
		Queue		= 4,

		Default		= Softphone,
		UserMonitor	= Monitor,
	}
}
