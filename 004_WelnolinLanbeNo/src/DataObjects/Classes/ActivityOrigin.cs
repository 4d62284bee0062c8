/*
 * Where an activity was created; Unknown is -1 and the declared default, and Recurring, 20,
 * carries a WPToken.DataObject attribute with "activity" and 3.
 */
using System.ComponentModel;

using dt = Welnolin;

namespace Welnolin.LanbeNo.DataObjects.Classes
{
	/// <summary>
	/// Indicates where the activity was created.
	/// </summary>
	[System.ComponentModel.DefaultValue(ActivityOrigin.Unknown)]
	public enum ActivityOrigin
	{
		Unknown			= -1,
		Operator		= 0,
		WebUser			= 1,
		Schema			= 2,
		DTMF			= 3,
		FutureClient	= 4,
		Calendar		= 5,
		Win32App		= 6,
		MobileApp		= 7,
		Multiple		= 8,
		None			= 9,
		External		= 10,
		[WPToken.DataObject("activity", 3)]
		Recurring		= 20
	}
}
