using dt = Welnolin;

namespace Welnolin.LanbeNo.Softphone
{
	/// <summary>
	/// Call disconnect cause.
	/// </summary>
	[System.ComponentModel.DefaultValue(SPCallDisconnectCause.Normal)]
	public enum SPCallDisconnectCause
	{
		/// <summary>
		/// Normal clearing with a Bye.
		/// </summary>
		Normal,
		/// <summary>
		/// No such user.
		/// </summary>
		NotFound,
		/// <summary>
		/// This call is unattainable due to a network issue.
		/// </summary>
		NetworkUnreachable,
		/// <summary>
		/// Forwarded.
		/// </summary>
		Forwarded,
		/// <summary>
		/// Rerouted to alternate address.
		/// </summary>
		Rerouted,
		/// <summary>
		/// Transfered to another endpoint.
		/// </summary>
		Transfer,
		/// <summary>
		/// Internal exception cleared call.
		/// </summary>
		Error,
		/// <summary>
		/// Destination is unattainable due to it being busy.
		/// </summary>
		UserBusy,
		/// <summary>
		/// No user was found to answer this call.
		/// </summary>
		NoAnswer,
		/// <summary>
		/// User rejected call.
		/// </summary>
		Reject,
		/// <summary>
		/// Forwarded.
		/// </summary>
		[TODO("Forwarded?")]
		Diverted,
		/// <summary>
		/// Cause user is not reachable.
		/// </summary>
		AddressIncomplete,

		Unspecified,
		CalleeTerminatedCall,
		Cancelled,
		Busy = UserBusy,
		UnallocatedNumber = NotFound,
		Unreachable = NetworkUnreachable
	}
}
