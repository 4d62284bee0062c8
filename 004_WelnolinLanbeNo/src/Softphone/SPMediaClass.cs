namespace Welnolin.LanbeNo.Softphone
{
	/// <summary>
	/// Media class.
	/// </summary>
	[System.ComponentModel.DefaultValue(SPMediaClass.Unknown)]
	public enum SPMediaClass
	{
		/// <summary>
		/// Audio is 0.
		/// </summary>
		Audio, Video, Text,
		Unknown
	}
}
