/*
 * Configuration levels; the declared default is Unknown, value 3, while zero is System.
 */
namespace Welnolin.LanbeNo.DataObjects.Classes
{
	[System.ComponentModel.DefaultValue(ConfigLevel.Unknown)]
	public enum ConfigLevel
	{
		System,
		Company,
		User,
		Unknown
	}
}
