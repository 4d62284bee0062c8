/*
 * Defines polling for notifications: the request sets a timeout in seconds and a formatting flag,
 * and the response returns each notification as an array of strings.
 */
namespace Welnolin.LanbeNo.Schema.Core {

	using System.Runtime.Serialization;

	[DataContract]
	internal sealed class PollNotificationsRequest : WPRequest<PollNotificationsResponse> {
		[DataMember]public bool FormatToString;
		[DataMember]public int TimeoutSeconds;
	}//sealed class
	[DataContract]
	internal sealed class PollNotificationsResponse : WPResponse {
		[DataMember]public bool FormatToString;
		[DataMember]public string[][] Notifications;
	}//sealed class

}//ns
