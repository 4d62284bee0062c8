/*
 * Declares the telephony group contracts: setting a target's mode by ModeId, and logging a target
 * on or off. Only the logoff response carries data, the Groups it lists; the set-mode and logon
 * responses are empty.
 */
using System.Runtime.Serialization;

namespace Welnolin.LanbeNo.Schema.Telephony
{
	[DataContract]
	internal sealed class TGroupSetModeRequest : WPRequest<TGroupSetModeResponse>
	{
		[DataMember]
		public string ModeId;

		[DataMember]
		public WPTarget Target;
	}

	[DataContract]
	internal sealed class TGroupSetModeResponse : WPResponse
	{
	}

	[DataContract]
	internal sealed class TGroupLogoffRequest : WPRequest<TGroupLogoffResponse>
	{
		[DataMember]
		public WPTarget Target;
	}

	[DataContract]
	internal sealed class TGroupLogoffResponse : WPResponse
	{
		[DataMember]
		public string[] Groups;
	}

	[DataContract]
	internal sealed class TGroupLogonRequest : WPRequest<TGroupLogonResponse>
	{
		[DataMember]
		public WPTarget Target;
	}

	[DataContract]
	internal sealed class TGroupLogonResponse : WPResponse
	{
	}
}
