/*
 * Declares the softphone contracts. Most are call-control request and response pairs, such as
 * conference, recording, hold, answer, transfer and disconnect, and most requests name a WPTarget.
 * There is also a DTMF-received notification, plus start and stop requests that describe lines,
 * codecs and RTP settings. The start request nests _SPLine, _SPAudio, _SPCodec and
 * _SPProtocol._Rtp. _Crypto appears both in the RTP settings and as the client and server crypto
 * of the start response, and GetProvider turns it into a platform CryptoProvider.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using Welnolin.Security.Cryptography;
using Welnolin.LanbeNo.Schema.Core;
using Welnolin.LanbeNo.Softphone;

namespace Welnolin.LanbeNo.Schema.Softphone
{
	[DataContract]
	internal sealed class SPConferenceRequest : WPRequest<SPConferenceResponse>
	{
		[DataMember]
		public WPTarget Target;
	}

	[DataContract]
	internal sealed class SPConferenceResponse : WPResponse
	{
	}

	[DataContract]
	internal sealed class SPMoveCallRequest : WPRequest<SPMoveCallResponse>
	{
		[DataMember]
		public string DeviceClass;

		[DataMember]
		public WPTarget Target;
	}

	[DataContract]
	internal sealed class SPMoveCallResponse : WPResponse
	{
	}

	[DataContract]
	internal sealed class SPResumeRecordingRequest : WPRequest<SPResumeRecordingResponse>
	{
		[DataMember]
		public WPTarget Target;
	}

	[DataContract]
	internal sealed class SPResumeRecordingResponse : WPResponse
	{
	}

	[DataContract]
	internal sealed class SPStartRecordingRequest : WPRequest<SPStartRecordingResponse>
	{
		[DataMember]
		public WPTarget Target;
	}

	[DataContract]
	internal sealed class SPStartRecordingResponse : WPResponse
	{
	}

	[DataContract]
	internal sealed class SPStopRecordingRequest : WPRequest<SPStopRecordingResponse>
	{
		[DataMember]
		public WPTarget Target;
	}

	[DataContract]
	internal sealed class SPStopRecordingResponse : WPResponse
	{
	}

	[DataContract]
	internal sealed class SPSuspendRecordingRequest : WPRequest<SPSuspendRecordingResponse>
	{
		[DataMember]
		public WPTarget Target;
	}

	[DataContract]
	internal sealed class SPSuspendRecordingResponse : WPResponse
	{
	}

	[DataContract]
	internal sealed class SPHandoffRequest : WPRequest<SPHandoffResponse>
	{
		[DataMember]
		public WPTarget Target;
	}

	[DataContract]
	internal sealed class SPHandoffResponse : WPResponse
	{
	}

	[DataContract]
	internal sealed class SPPickCallRequest : WPRequest<SPPickCallResponse>
	{
		[DataMember]
		public WPTarget Target;
	}

	[DataContract]
	internal sealed class SPPickCallResponse : WPResponse
	{
	}

	/// <summary>
	/// A transfer names two targets, a source and a destination, instead of the single Target the
	/// other call requests use.
	/// </summary>
	[DataContract]
	internal sealed class SPTransferRequest : WPRequest<SPTransferResponse>
	{
		[DataMember]
		public WPTarget DestinationTarget;

		[DataMember]
		public WPTarget SourceTarget;
	}

	[DataContract]
	internal sealed class SPTransferResponse : WPResponse
	{
	}

	[DataContract]
	internal sealed class SPAcceptRequest : WPRequest<SPAcceptResponse>
	{
		[DataMember]
		public WPTarget Target;
	}

	[DataContract]
	internal sealed class SPAcceptResponse : WPResponse
	{
	}

	[DataContract]
	internal sealed class SPAnswerRequest : WPRequest<SPAnswerResponse>
	{
		[DataMember]
		public WPTarget Target;
	}

	[DataContract]
	internal sealed class SPAnswerResponse : WPResponse
	{
	}

	[DataContract]
	internal sealed class SPDisconnectRequest : WPRequest<SPDisconnectResponse>
	{
		[DataMember]
		public SPCallDisconnectCause Cause;

		[DataMember]
		public WPTarget Target;
	}

	[DataContract]
	internal sealed class SPDisconnectResponse : WPResponse
	{
	}

	[DataContract]
	internal sealed class SPDtmfReceivedNotification : WPNotification
	{
		/// <summary>
		/// Only the first character of DigitString is mapped through WPUtility.GetDtmfDigit, and
		/// any further characters are ignored. A null or empty string makes the indexing throw.
		/// </summary>
		public DtmfDigit Digit
		{
			get { return WPUtility.GetDtmfDigit(DigitString[0]); }
		}

		/// <summary>
		/// The field is serialized under the name Digit, so the wire field Digit fills this string,
		/// and the computed Digit property stays out of the contract.
		/// </summary>
		[DataMember(Name = "Digit")]
		public string DigitString;

		[DataMember]
		public int Duration;

		[DataMember]
		public WPTarget Target;

		[DataMember]
		public int Volume;
	}

	[DataContract]
	internal sealed class SPHoldRequest : WPRequest<SPHoldResponse>
	{
		[DataMember]
		public int Intent;

		[DataMember]
		public WPTarget Target;
	}

	[DataContract]
	internal sealed class SPHoldResponse : WPResponse
	{
	}

	[DataContract]
	internal sealed class SPMakeCallRequest : WPRequest<SPMakeCallResponse>
	{
		[DataMember]
		public string CallerUri;

		[DataMember]
		public string CallerDisplayName;

		[DataMember]
		public string DestinationUri;

		[DataMember]
		public string DisplayName;

		[DataMember]
		public int Intent;

		[DataMember]
		public string CorrelationObjectClass;

		[DataMember]
		public string CorrelationObjectId;

		[DataMember]
		public int Priority;

		[DataMember]
		public WPTarget Target;
	}

	[DataContract]
	internal sealed class SPMakeCallResponse : WPResponse
	{
	}

	[DataContract]
	internal sealed class SPSendDtmfRequest : WPRequest<SPSendDtmfResponse>
	{
		[DataMember]
		public string DigitString;

		[DataMember]
		public WPTarget Target;
	}

	[DataContract]
	internal sealed class SPSendDtmfResponse : WPResponse
	{
	}

	/// <summary>
	/// Lines, RTP protocol settings, features and a register flag are sent together in one start
	/// request.
	/// </summary>
	[DataContract]
	internal sealed class SPStartRequest : WPRequest<SPStartResponse>
	{
		[DataMember]
		public string[] Features;

		[DataMember]
		public _SPLine[] Lines;

		[DataMember]
		public _SPProtocol Protocol;

		[DataMember]
		public bool Register;
	}

	[DataContract]
	internal sealed class SPStartResponse : WPResponse
	{
		/// <summary>
		/// The client and server sides each get their own _Crypto description.
		/// </summary>
		[DataMember]
		public _Crypto ClientCrypto;

		[DataMember]
		public _Crypto ServerCrypto;
	}

	[DataContract]
	internal sealed class SPStopRequest : WPRequest<SPStopResponse>
	{
	}

	[DataContract]
	internal sealed class SPStopResponse : WPResponse
	{
	}

	/// <summary>
	/// Serializable description of a cipher: algorithm, mode, options, protocol and an XKey string.
	/// </summary>
	[DataContract]
	internal sealed class _Crypto
	{
		[DataMember]
		public string Algorithm;

		[DataMember]
		public Dictionary<string, string> Options;

		[DataMember]
		public string Mode;

		[DataMember]
		public string Protocol;

		[DataMember]
		public string XKey;

		/// <summary>
		/// No Algorithm means no provider, so null is returned instead of an error. Algorithm,
		/// Options and the chosen mode then go to the platform security service.
		/// </summary>
		public CryptoProvider GetProvider()
		{
			if (String.IsNullOrEmpty(Algorithm))
				return null;

			CipherMode mode;
			// A missing Mode, or one that does not parse as a CipherMode, falls back to ECB. This
			// TryParse overload is case-sensitive, so "cbc" would not match CBC.
			if (String.IsNullOrEmpty(Mode) || !Enum.TryParse(Mode, out mode))
				mode = CipherMode.ECB;

			return Platform.Current.Security.GetCryptoProvider(Algorithm, Options, mode);
		}
	}

	[DataContract]
	internal class _SPLine
	{
		[DataMember]
		public string Name;

		[DataMember]
		public _SPAudio Audio;
	}

	[DataContract]
	internal class _SPAudio
	{
		[DataMember]
		public _SPCodec[] Codecs;
	}

	[DataContract]
	internal class _SPProtocol
	{
		[DataMember]
		public _Rtp Rtp;

		/// <summary>
		/// The RTP settings pair the client endpoint with a _Crypto description for that stream.
		/// </summary>
		[DataContract]
		internal sealed class _Rtp
		{
			[DataMember]
			public WPIPEndPoint Client;

			[DataMember]
			public _Crypto Crypto;
		}
	}

	[DataContract]
	internal class _SPCodec
	{
		[DataMember]
		public int Channels;

		[DataMember]
		public string Name;

		[DataMember]
		public int Frequency;

		[DataMember]
		public int Timing;

		/// <summary>
		/// Each inner array is a two-element key/value pair, as built by ConvertParameters.
		/// </summary>
		[DataMember]
		public string[][] Parameters;

		/// <summary>
		/// Flattens a dictionary into pairs in its enumeration order, so {"a":"1","b":"2"} becomes
		/// [["a","1"],["b","2"]]. A null or empty input returns null rather than an empty array.
		/// </summary>
		public static string[][] ConvertParameters(IReadOnlyDictionary<string, string> parameters)
		{
			if (parameters == null || parameters.Count == 0)
				return null;

			// The array is sized from Count and filled by a running index, which relies on
			// enumeration yielding exactly Count entries.
			string[][] array = new string[parameters.Count][];
			int i = 0;
			foreach (var kvp in parameters)
				array[i++] = new string[2] { kvp.Key, kvp.Value };

			return array;
		}
	}
}
