/*
 * Declares the core notification and request contracts: a clustered change notification tagged for
 * protocol version 3, a simple message notification, and an XML get request. The XML request is
 * tied to its reply type through the generic request base. Only the message notification has
 * logic, which turns its Severity text into an enum value.
 */
using System;
using System.Runtime.Serialization;

using Welnolin.LanbeNo.Core;

namespace Welnolin.LanbeNo.Schema.Core
{
	[DataContract]
	[WPToken.Protocol(WPProtocol.Version3)]
	internal sealed class ObjectClusteredChangeNotification : WPNotification
	{
		[DataMember]
		public string[] AllOfType;

		[DataMember]
		public string[] AllChildrenOf;

		[DataMember]
		public DataList Data;

		[DataMember]
		public string[] ExcludeObjectIds;

		[DataMember]
		public string[] IncludeObjectIds;
	}

	[DataContract]
	internal sealed class SimpleMessageNotification : WPNotification
	{
		[DataMember]
		public string Author;

		[DataMember]
		public DateTime? FromUtc;

		[DataMember]
		public string MessageId;

		[DataMember]
		public string MessageText;

		[DataMember]
		public string Severity;

		[DataMember]
		public DateTime? ToUtc;

		/// <summary>
		/// Missing severity text counts as Normal, while text that names no member counts as
		/// Unknown, so bad input never throws here.
		/// </summary>
		public SimpleMessageSeverity GetSeverity()
		{
			if (String.IsNullOrEmpty(this.Severity))
				return SimpleMessageSeverity.Normal;

			SimpleMessageSeverity value;
			// The true argument makes parsing ignore case, so any casing of a member name matches.
			if (!Enum.TryParse<SimpleMessageSeverity>(this.Severity, true, out value))
				return SimpleMessageSeverity.Unknown;

			return value;
		}
	}

	[DataContract]
	internal sealed class XmlGetRequest : WPRequest<XmlGetResponse>
	{
		[DataMember]
		public string Key;

		[DataMember]
		public string POV;
	}

	[DataContract]
	internal sealed class XmlGetResponse : WPResponse
	{
		[DataMember]
		public string XmlString;
	}
}
