namespace Welnolin.LanbeNo.Softphone
{
	/// <summary>
	/// Reason for a busy endpoint.
	/// </summary>
	[System.ComponentModel.DefaultValue(SPLineBusyReason.Unspecified)]
	public enum SPLineBusyReason
	{
		/// <summary>
		/// Not specified.
		/// </summary>
		Unspecified,

		/// <summary>
		/// Endpoint is dialing.
		/// </summary>
		Dialing,

		/// <summary>
		/// Endpoint is alerting.
		/// </summary>
		Alerting,

		/// <summary>
		/// Endpoint is offering a call.
		/// </summary>
		Offering,

		/// <summary>
		/// Endpoint is connected.
		/// </summary>
		Connected,

		/// <summary>
		/// Endpoint has held call.
		/// </summary>
		OnHold
	}
}
