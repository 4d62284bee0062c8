using System;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Bitwise flags defining the available capabilities for a user.
    /// </summary>
    [Flags]
	public enum ActionClasses : int
	{
		/// <summary>
		/// None takes bit 0x0001 rather than zero, so it is a real flag that combines with the
		/// other values.
		/// </summary>
		None = 0x0001,
		Call = 0x0002,
		Transfer = 0x0004,
		Email = 0x0008,
		SearchableText = 0x0010,
		GeneralAction = 0x0020,
		IM = 0x0040,

		PersonLookup = 0x0080,

		XmLine = 0x0100
	}
}
