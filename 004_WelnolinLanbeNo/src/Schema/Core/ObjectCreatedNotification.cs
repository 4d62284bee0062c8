/*
 * Carries a notice that an object was created, with its type, id, owner, creation time in UTC,
 * data and a parent reference.
 */
namespace Welnolin.LanbeNo.Schema.Core {

	using System.Runtime.Serialization;
	
	[DataContract]
	internal sealed class ObjectCreatedNotification : WPNotification {
		[DataMember]public _Object Object;

		[DataContract]
		public sealed class _Object {
			[DataMember]public System.DateTime CreatedUTC;
			[DataMember]public DataList Data;
			[DataMember]public string ObjectId;
			[DataMember]public string Owner;
			[DataMember]public _Parent Parent;
			[DataMember]public string ObjectType;
		}//class
		[DataContract]
		public sealed class _Parent {
			[DataMember]public string ObjectId;
			[DataMember]public string ObjectType;

			/// <summary>
			/// Formats the parent as type and id joined by a colon, so type T with id 7 gives T:7.
			/// </summary>
			public override string ToString() => this.ObjectType + ":" + this.ObjectId;
		}//class
	}//class

}//ns
