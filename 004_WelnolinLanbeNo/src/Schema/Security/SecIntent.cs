/*
 * Internal security intents whose values equal those of SecurityIntent.
 */
namespace Welnolin.LanbeNo.Schema.Security
{
	internal enum SecIntent
	{
		UserPassword	= 1,
		PIN				= 2
	}
}
