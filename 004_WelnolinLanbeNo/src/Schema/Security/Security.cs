/*
 * Declares the security request and response contracts: EID verification, reset, key retrieval and
 * secret application. The verify request sends a provider, an SSN and a target, and gets back a
 * reference. The key request lists acceptable algorithms with an intent. Its response returns a
 * key blob, a KeyId, an Opaque value, an expiry, a time-to-live and a RequireToken flag.
 * SecSecretApplyRequest carries KeyId, Opaque and Token fields of the same kinds, so those values
 * can be sent back with the content.
 */
using System;
using System.Runtime.Serialization;

namespace Welnolin.LanbeNo.Schema.Security
{
	[DataContract]
	internal sealed class SecEIDVerifyRequest : WPRequest<SecEIDVerifyResponse>
	{
		[DataMember]
		public string Provider;

		[DataMember]
		public string SSN;

		[DataMember]
		public WPTarget Target;
	}

	[DataContract]
	internal sealed class SecEIDVerifyResponse : WPResponse
	{
		[DataMember]
		public string Reference;
	}

	[DataContract]
	internal sealed class SecResetRequest : WPRequest<SecResetResponse>
	{
		[DataMember]
		public SecIntent Intent;

		[DataMember]
		public string[] Tokens;
	}

	[DataContract]
	internal sealed class SecResetResponse : WPResponse
	{
	}

	[DataContract]
	internal sealed class SecSecretApplyRequest : WPRequest<SecSecretApplyResponse>
	{
		[DataMember]
		public long KeyId;

		[DataMember]
		public string Content;

		[DataMember]
		public string Opaque;

		[DataMember]
		public string Token;
	}

	[DataContract]
	internal sealed class SecSecretApplyResponse : WPResponse
	{
	}

	[DataContract]
	internal sealed class SecKeyRequest : WPRequest<SecKeyResponse>
	{
		[DataMember]
		public string[] Algorithms;

		[DataMember]
		public SecIntent Intent;
	}

	[DataContract]
	internal sealed class SecKeyResponse : WPResponse
	{
		[DataMember]
		public string Algorithm;

		[DataMember]
		public string CspBlob;

		/// <summary>
		/// ExpiresUtc and TTLSeconds both travel as received, and nothing here derives one from the
		/// other.
		/// </summary>
		[DataMember]
		public DateTime ExpiresUtc;

		[DataMember]
		public long KeyId;

		[DataMember]
		public string Opaque;

		[DataMember]
		public bool RequireToken;

		[DataMember]
		public int TTLSeconds;
	}
}
