using System.ComponentModel;

namespace Welnolin.LanbeNo.Softphone
{

	/// <summary>
	/// Intent for making a new call.
	/// </summary>
	[System.ComponentModel.DefaultValue(MakeCallIntent.Unknown)]
	public enum MakeCallIntent
	{
		Direct,
		BlindTransfer,
		/// <summary>
		/// Marked with the SPLine token version 2.
		/// </summary>
		[WPToken.Object("SPLine", 2)]
		DirectAnonymous,
		Unknown,
		Unscreened
	}
}
