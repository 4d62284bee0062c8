using System.ComponentModel;

namespace Welnolin.LanbeNo.DataObjects.Classes
{
	/// <summary>
	/// Unspecific is 0, so it is both the numeric and the declared default.
	/// </summary>
	[System.ComponentModel.DefaultValue(CallProfileKind.Unspecific)]
	public enum CallProfileKind
	{
		/// <summary>
		/// Not specified.
		/// </summary>
		Unspecific,

		/// <summary>
		/// Mobile
		/// </summary>
		Mobile,

		/// <summary>
		/// Group.
		/// </summary>
		Group
	}
}
