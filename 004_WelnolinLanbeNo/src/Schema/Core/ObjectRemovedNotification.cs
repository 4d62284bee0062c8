/*
 * Carries a notice that an object was removed, identified only by type and id.
 */
namespace Welnolin.LanbeNo.Schema.Core {

	using System.Runtime.Serialization;

	[DataContract]
	internal sealed class ObjectRemovedNotification : WPNotification {
		[DataMember]public string ObjectType;
		[DataMember]public string ObjectId;
	}//class
}//ns
