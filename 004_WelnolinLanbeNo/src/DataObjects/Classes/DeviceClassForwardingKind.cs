namespace Welnolin.LanbeNo.DataObjects.Classes
{
	/// <summary>
	/// The supported device classes of the Device Class Forwarding feature.
	/// </summary>
	public enum DeviceClassForwardingKind
	{
		/// <summary>
		/// No device class specified.
		/// </summary>
		None,

		/// <summary>
		/// Any device class designated for use at work.
		/// </summary>
		Fixed,

		/// <summary>
		/// Any mobile device, e.g. business mobile or group phone.
		/// </summary>
		Mobile,

		/// <summary>
		/// All device classes.
		/// </summary>
		All,

		/// <summary>
		/// Only applies to Do-Not-Disturb and not at unreachable and not at busy forwarding.
		/// </summary>
		URI,
	}
}
