/*
 * The declared default is Unknown, value 2, while the zero value is Unspecific.
 */
namespace Welnolin.LanbeNo.DataObjects.Classes
{
	[System.ComponentModel.DefaultValue(AttributeCategory.Unknown)]
	public enum AttributeCategory
	{
		Unspecific,
		InstantMessaging,
		Unknown,
		Mobile
	}
}
