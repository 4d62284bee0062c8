/*
 * Device classes numbered 0–6; Undefined is zero and Unknown takes Int32.MaxValue.
 */
using System;
using Welnolin.Collections;

namespace Welnolin.LanbeNo.Softphone
{

	public enum DeviceClass
	{
		Undefined			= 0,
		EndPoint			= 1,
		Mobile				= 2,
		MEX					= 3,
		MDR					= 4,
		Group				= 5,
		LanbeNo			= 6,
		Unknown				= Int32.MaxValue
	}
}
