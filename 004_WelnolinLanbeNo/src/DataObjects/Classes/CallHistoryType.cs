using System;
using System.ComponentModel;

using dt = Welnolin;

namespace Welnolin.LanbeNo.DataObjects.Classes
{
	/// <summary>
	/// Call-history type.
	/// </summary>
	[System.ComponentModel.DefaultValue(CallHistoryType.UnknownCall)]
	public enum CallHistoryType
	{
		/// <summary>
		/// The call was an incomming call.
		/// </summary>
		InboundCall,
		/// <summary>
		/// The call was an IVR call.
		/// </summary>
		[TODO("should it be like this?")]
		IvrCall = 1,
		/// <summary>
		/// The call was an outbound call.
		/// </summary>
		OutboundCall = 2,
		/// <summary>
		/// The call was an unknown type.
		/// </summary>
		UnknownCall = Int32.MaxValue,

		Missed = 3,
		Redirected = 4
	}
}
