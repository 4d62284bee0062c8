/*
 * Defines the request and response contracts for creating, deleting, invoking, querying and
 * updating data objects. Each is addressed by class, id and a point of view, with attributes
 * carried as maps from a name to a string array. A query request sends a batch of DataObjectQuery
 * items and gets back results grouped by object class, and CreateDataObjects turns each result's
 * attribute maps into DataObject instances for the caller's context.
 */
namespace Welnolin.LanbeNo.Schema.Core {

	using System;
	using System.Collections.Generic;
	using System.Runtime.Serialization;
	using Welnolin.LanbeNo.DataObjects;

	[DataContract]
	internal sealed class DataObjectCreateRequest : WPRequest<DataObjectCreateResponse> {
		[DataMember]public System.Collections.Generic.Dictionary<string,string[]> Attributes;
		[DataMember]public string ObjectClass;
		[DataMember]public string ObjectId;
		[DataMember]public string PointOfView;
	}//sealed class
	[DataContract]
	internal sealed class DataObjectCreateResponse : WPResponse { }
	
	[DataContract]
	internal sealed class DataObjectDeleteRequest : WPRequest<DataObjectDeleteResponse> {
		[DataMember]public string ObjectClass;
		[DataMember]public string ObjectId;
		[DataMember]public string PointOfView;
	}//sealed class
	[DataContract]
	internal sealed class DataObjectDeleteResponse : WPResponse { }
	
	[DataContract]
	internal sealed class DataObjectInvokeRequest : WPRequest<DataObjectInvokeResponse> {
		[DataMember]public string[] Arguments;
		[DataMember]public string AttributeName;
		[DataMember]public string ObjectClass;
		[DataMember]public string ObjectId;
		[DataMember]public string PointOfView;
	}//sealed class
	[DataContract]
	internal sealed class DataObjectInvokeResponse : WPResponse {
		/// <summary>
		/// The invoke response returns its result as a string array, matching the string arguments
		/// sent.
		/// </summary>
		[DataMember]public string[] Result;
	}//sealed class
	
	[DataContract]
	internal sealed class DataObjectQuery {
		[DataMember]public string ObjectClass;
		[DataMember]public string ObjectId;
		[DataMember]public string ObjectUri;
		
		public DataObjectQuery(string objectClass, string objectId, string objectUri) {
			this.ObjectClass = objectClass;
			this.ObjectId = objectId;
			this.ObjectUri = objectUri;
		}
	}//sealed class
	[DataContract]
	internal sealed class DataObjectQueryRequest : WPRequest<DataObjectQueryResponse> {
		/// <summary>
		/// Several queries can be batched in one request under a single point of view.
		/// </summary>
		[DataMember]public DataObjectQuery[] Queries;
		[DataMember]public string PointOfView;
	}//sealed class
	[DataContract]
	internal sealed class DataObjectQueryResponse : WPResponse {
		[DataMember]public string Elapsed;
		[DataMember]public DataObjectQueryResult[] Result;
	}//sealed class
	
	[DataContract]
	internal sealed class DataObjectQueryResult {
		[DataMember]public string ObjectClass;
		/// <summary>
		/// Each element is one object's attribute map; null elements are skipped by
		/// CreateDataObjects.
		/// </summary>
		[DataMember]public System.Collections.Generic.Dictionary<string,string[]>[] Objects;
		
		/// <summary>
		/// cx is checked first, even when Objects is empty. With no objects it returns a shared
		/// empty array. Otherwise it skips null attribute maps and any map for which
		/// DataObject.CreateObject returns null, so the list can be shorter than Objects. Every
		/// object is built as non-partial.
		/// </summary>
		public System.Collections.Generic.IReadOnlyList<DataObject> CreateDataObjects(WPContext cx, DataObjectContext _cx) {
			Constraints.NotNull(cx, nameof(cx));
			if (this.Objects == null || this.Objects.Length == 0) return Array.Empty<DataObject>();
			var result = new List<DataObject>();
			for (int i = 0, n = this.Objects.Length; i < n; ++i) {
				var attributes = this.Objects[i];
				if (attributes != null ) {
					var dataObject = DataObject.CreateObject(cx, attributes, partial: false, _cx);
					if (dataObject != null) {
						result.Add(dataObject);
					}//if
				}//if
			}//for each
			return result;
		}//func
	}//sealed class
	
	[DataContract]
	internal sealed class DataObjectUpdateRequest : WPRequest<DataObjectUpdateResponse> {
		[DataMember]public System.Collections.Generic.Dictionary<string,string[]> Attributes;
		[DataMember]public string ObjectClass;
		[DataMember]public string ObjectId;
		[DataMember]public string PointOfView;
	}//sealed class
	[DataContract]
	internal sealed class DataObjectUpdateResponse : WPResponse { }
}
