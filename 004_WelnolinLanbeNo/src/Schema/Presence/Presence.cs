/*
 * Declares the presence-clear request, which names one WPTarget, and its empty response.
 */
using System.Runtime.Serialization;

namespace Welnolin.LanbeNo.Schema.Presence
{
	[DataContract]
	internal sealed class PresenceClearRequest : WPRequest<PresenceClearResponse>
	{
		[DataMember]
		public WPTarget Target;
	}

	[DataContract]
	internal sealed class PresenceClearResponse : WPResponse
	{
	}
}
