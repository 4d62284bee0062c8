/*
 * Holds the session contracts: a start response and an empty stop request and response. The start
 * response carries app info, protocol version, session id, remote endpoint and the enabled
 * modules, data objects and objects. The *Tokens properties expose those enabled lists as WPToken
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;


namespace Welnolin.LanbeNo.Schema.Sessions
{
	[DataContract]
	internal sealed class SessionStartResponse : WPResponse
	{
		[DataMember]
		public Core.AppInfo AppInfo;

		[DataMember]
		public string[] EnabledModules;

		[DataMember]
		public string[] EnabledDataObjects;

		[DataMember]
		public string[] EnabledObjects;

		[DataMember]
		public Dictionary<string, string[]> IdentityDataObject;

		[DataMember]
		public string LogServiceToken;

		[DataMember]
		public int ProtocolVersion;

		[DataMember]
		public WPIPEndPoint RemoteEndPoint;

		[DataMember]
		public string SessionId;

		/// <summary>
		/// Each read calls WPToken.Convert on the raw array again, and nothing is cached, so
		/// repeated reads repeat the conversion.
		/// </summary>
		public IReadOnlyList<WPToken> EnabledDataObjectTokens
		{
			get { return WPToken.Convert(EnabledDataObjects); }
		}

		public IReadOnlyList<WPToken> EnabledModuleTokens
		{
			get { return WPToken.Convert(EnabledModules); }
		}

		public IReadOnlyList<WPToken> EnabledObjectTokens
		{
			get { return WPToken.Convert(EnabledObjects); }
		}
	}

	[DataContract]
	internal sealed class SessionStopRequest : WPRequest<SessionStopResponse>
	{
	}

	[DataContract]
	internal sealed class SessionStopResponse : WPResponse
	{
	}
}
