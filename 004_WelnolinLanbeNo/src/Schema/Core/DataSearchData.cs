/*
 * Defines a paged search over data objects by text or phone number, limited to chosen classes and
 * leaving out listed objects.
 */
namespace Welnolin.LanbeNo.Schema.Core {

	using System.Runtime.Serialization;

	[DataContract]
	internal sealed class DataSearchRequest : WPRequest<DataSearchResponse> {
		[DataMember]public string[] Classes;
		[DataMember]public bool ExactPhoneNumberMatch;
		[DataMember]public string[] ExcludeDataObjects;
		/// <summary>
		/// MaxRows and Offset select the page of results; the response's HasMore flag tells whether
		/// more rows exist past it.
		/// </summary>
		[DataMember]public int MaxRows;
		[DataMember]public int Offset;
		[DataMember]public string PhoneNumber;
		[DataMember]public string PointOfView;
		[DataMember]public string Text;
	}//sealed class
	[DataContract]
	internal sealed class DataSearchResponse : WPResponse {
		/// <summary>
		/// Entries carry only a summary per object: name, class, id and primary phone number.
		/// </summary>
		[DataMember]public Entry[] Entries;
		[DataMember]public bool HasMore;

		[DataContract]
		public sealed class Entry {
			[DataMember]public string CommonName;
			[DataMember]public string ObjectClass;
			[DataMember]public string ObjectId;
			[DataMember]public string PrimaryPhoneNumber;
		}//sealed class
	}//class

}//ns
