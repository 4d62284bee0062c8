/*
 * Carries a system status string together with a RetryAfter value held as an integer.
 */
namespace Welnolin.LanbeNo.Schema.Core {

	using System.Runtime.Serialization;

	[DataContract] internal sealed class SystemStatusNotification : WPNotification {
		[DataMember]public int RetryAfter;
		[DataMember]public string Status;
	}//sealed class
}//ns
