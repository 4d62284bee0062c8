/*
 * Carries a change notice for one object, identified by type and id, with a DataList of its data.
 */
namespace Welnolin.LanbeNo.Schema.Core {

	using System.Runtime.Serialization;

	[DataContract]
	internal sealed class ObjectChangedNotification : WPNotification {
		[DataMember]public _Object Object;

		[DataContract]
		public sealed class _Object {
			[DataMember]public string ObjectType;
			[DataMember]public string ObjectId;
			[DataMember]public DataList Data;
		}//class
	}//class
}//ns
