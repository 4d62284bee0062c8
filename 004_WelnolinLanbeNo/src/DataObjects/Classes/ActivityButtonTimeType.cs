namespace Welnolin.LanbeNo.DataObjects.Classes
{
	/// <summary>
	/// Absolute epoch times can be set only if type is Unspecific.
	/// </summary>
	[System.ComponentModel.DefaultValue(ActivityButtonTimeType.Unspecific)]
	public enum ActivityButtonTimeType
	{
		/// <summary>
		/// Unspecific is 0, the only type that allows absolute epoch times.
		/// </summary>
		Unspecific,
		AbsoluteTime,
		AddMinutes,
		NextWorkDay,
		UntilFurtherNotice,

		None = Unspecific,
		Clock = AbsoluteTime,
		Further = AddMinutes
	}
}
