namespace Welnolin.LanbeNo.Softphone
{
	/// <summary>
	/// The call state, conveyed with <see cref="SPCallStatePush"/>.
	/// </summary>
	[System.ComponentModel.DefaultValue(SPCallState.Unknown)]
	public enum SPCallState
	{
		/// <summary>
		/// The call is dialing. The call has not reached the network yet.
		/// </summary>
		Dialing,
		/// <summary>
		/// The call has reached en endpoint.
		/// </summary>
		NetworkReached,
		/// <summary>
		/// The call is entering ADS queues.
		/// </summary>
		Proceeding,
		/// <summary>
		/// The call has been delivered to an endpoint and is alerting.
		/// </summary>
		Ringing,
		/// <summary>
		/// The call has been connected.
		/// </summary>
		Connected,
		/// <summary>
		/// The calls has been put on hold.
		/// </summary>
		Held,
		/// <summary>
		/// Call parked.
		/// </summary>
		Parked,
		/// <summary>
		/// The call has been disconnected.
		/// </summary>
		Disconnected,
		/// <summary>
		/// Unknown call state.
		/// </summary>
		Unknown,

		// States of the services' call model; the alerting ones are the server's states.
		Incoming,
		Ready,
		Idle,
		Lit,
		DoNotDisturb,
		CircuitBusy,
		RemoteConferenceMember,
		AwayFromPhone,
		InboundAlerting = Ringing,
		OutboundAlerting = NetworkReached,
		OutboundCalling = Dialing,
		Ringback = Proceeding,
		RemotelyHeld = Held
	}
}
