/*
 * Defines the contracts for reading and writing a target's property bag as string-to-string pairs,
 * and the notification sent when such a bag changes. A get request returns the properties of the
 * given target, while a set request sends properties for it and gets an empty response.
 */
namespace Welnolin.LanbeNo.Schema.Core {

	using System.Collections.Generic;
	using System.Runtime.Serialization;

	[DataContract]
	internal sealed class PropertyBagChangedNotification : WPNotification {
		[DataMember]public Dictionary<string,string> Properties;
		[DataMember]public WPTarget Target;
	}//sealed class

	[DataContract]
	internal sealed class PropertyBagGetRequest : WPRequest<PropertyBagGetResponse> {
		[DataMember]public WPTarget Target;
	}//sealed class
	[DataContract]
	internal sealed class PropertyBagGetResponse : WPResponse {
		[DataMember]public Dictionary<string,string> Properties;
	}//sealed class

	[DataContract]
	internal sealed class PropertyBagSetRequest : WPRequest<PropertyBagSetResponse> {
		[DataMember]public Dictionary<string,string> Properties;
		[DataMember]public WPTarget Target;
	}//sealed class
	[DataContract]
	internal sealed class PropertyBagSetResponse : WPResponse {
	}//sealed class

}//ns
