/*
 * Causes for a call-history entry; Unknown is both the zero value and the declared default.
 */
using System.ComponentModel;

using dt = Welnolin;

namespace Welnolin.LanbeNo.DataObjects.Classes
{
	[System.ComponentModel.DefaultValue(CallHistoryCause.Unknown)]
	public enum CallHistoryCause
	{
		Unknown,
		Busy,
		NoAnswer,
		Activity,
		Cancel,
		Unavailable
	}
}
