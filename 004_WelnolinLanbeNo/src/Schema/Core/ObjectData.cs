/*
 * Defines the request contracts for changing one object's data and for querying objects by id and
 * type, each with its response.
 */
namespace Welnolin.LanbeNo.Schema.Core {
	
	using System.Runtime.Serialization;

	[DataContract]
	internal sealed class ObjectModifyRequest : WPRequest<ObjectModifyResponse> {
		[DataMember]public readonly string ObjectId;
		[DataMember]public readonly string ObjectType;
		[DataMember]public DataList Data;

		/// <summary>
		/// Type and id are checked for null or empty before they are stored; data is stored as
		/// given and may be null.
		/// </summary>
		public ObjectModifyRequest(string type, string id, DataList data) {
			Constraints.NotNullOrEmpty(type, nameof(type));
			Constraints.NotNullOrEmpty(id, nameof(id));
			this.ObjectType = type;
			this.ObjectId   = id;
			this.Data       = data;
		}
	}//sealed class
	[DataContract]
	internal sealed class ObjectModifyResponse : WPResponse { }

	[DataContract]
	internal sealed class ObjectQuery {
		/// <summary>
		/// Unlike the modify request, the query names its object by a numeric id.
		/// </summary>
		[DataMember]public readonly int Id;
		[DataMember]public readonly string Type;

		public ObjectQuery(int id, string type, string queryUri) {
			this.Id = id;
			this.Type = type;
		}
	}//sealed class
	[DataContract]
	internal sealed class ObjectQueryRequest : WPRequest<ObjectQueryResponse> {
		[DataMember]public ObjectQuery[] Queries;
	}//sealed class
	/// <summary>
	/// The query response declares no members of its own.
	/// </summary>
	[DataContract]
	internal sealed class ObjectQueryResponse : WPResponse {
	}//sealed class
}//ns
