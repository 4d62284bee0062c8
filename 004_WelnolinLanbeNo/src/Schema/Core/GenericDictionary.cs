namespace Welnolin.LanbeNo.Schema.Core {

	using System.Runtime.Serialization;

	[DataContract]
	internal sealed class GenericDictionary {
	}//sealed class
}//ns
