/*
 * Defines a ping exchange in which the request and the response each carry a UTC timestamp.
 */
namespace Welnolin.LanbeNo.Schema.Core {

	using System.Runtime.Serialization;

	[DataContract]
	internal sealed class PingRequest : WPRequest<PingResponse> {
		[DataMember]public System.DateTime Utc;
	}//class
	[DataContract]
	internal sealed class PingResponse : WPResponse {
		[DataMember]public System.DateTime Utc;
	}//class

}//ns
