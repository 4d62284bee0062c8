/*
 * Defines a request that posts an XML string under a key and a POV value, answered by an empty
 * response.
 */
namespace Welnolin.LanbeNo.Schema.Core {

	using System.Runtime.Serialization;

	[DataContract]
	internal sealed class XmlPostRequest : WPRequest<XmlPostResponse> {
		[DataMember]public string Key;
		[DataMember]public string POV;
		[DataMember]public string XmlString;
	}//sealed class
	[DataContract]
	internal sealed class XmlPostResponse : WPResponse { }

}//ns
