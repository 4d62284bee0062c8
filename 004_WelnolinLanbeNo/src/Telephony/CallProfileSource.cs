namespace Welnolin.LanbeNo.Telephony
{
	/// <summary>
	/// Represents the source of a given call profile.
	/// </summary>
	public enum CallProfileSource
	{
		/// <summary>
		/// No value has been set.
		/// </summary>
		None = 0,

		/// <summary>
		/// The default call profile associated with the current device class.
		/// </summary>
		Default = 1,

		/// <summary>
		/// The call profile associated with an incomming call.
		/// </summary>
		IC = 2,

		/// <summary>
		/// The call profile was explicitly provided upon a method call.
		/// </summary>
		Explicit = 3,

		/// <summary>
		/// The call profile of a peer call leg.
		/// </summary>
		PNL = 4,

		Fixed = 5,
	}
}
