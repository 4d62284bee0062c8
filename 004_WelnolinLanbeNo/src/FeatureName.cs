namespace Welnolin.LanbeNo
{
/// <summary>
/// Used to describe individual features.
/// </summary>
public enum FeatureName
{
	/// <summary>
	/// Feature allowing users in a device class to forward-do-not-disturb this device class. Requires that the
	/// administrator has configured the system to allow forwarding to device classes and that there is at least
	/// one other device class other than voicemail available.
	/// </summary>
	DeviceClassForwarding,

	/// <summary>
	/// Feature allowing operators to be notified when calls are distributed by the ACD.
	/// </summary>
	NotifyGroupCall,

	ForwardDeviceTypeTT = DeviceClassForwarding
}

}
