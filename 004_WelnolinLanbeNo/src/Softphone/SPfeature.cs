namespace Welnolin.LanbeNo.Softphone
{
	/// <summary>
	/// SP RTP feature.
	/// </summary>
	[System.ComponentModel.DefaultValue(SPFeature.Unknown)]
	public enum SPFeature
	{
		/// <summary>
		/// Unknown sits mid-list at 2; PersistentCallProfile is 3.
		/// </summary>
		SilenceSupp, CWI, Unknown,
		PersistentCallProfile,
		CallProfiles
	}
}
