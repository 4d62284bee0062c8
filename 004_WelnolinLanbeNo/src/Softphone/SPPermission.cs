/*
 * Softphone permission codes numbered from 100 up, with alias names the services use mapped onto
 * the same values.
 */
using System;

namespace Welnolin.LanbeNo.Softphone
{
	public enum SPPermission
	{
		MakeCall			= 100,
		BlindTransfer		= 101,
		HoldCall			= 102,
		UnholdCall			= 103,
		Transfer			= 104,
		PickCall			= 105,
		AcceptCall			= 107,
		AnswerCall			= 108,
		DisconnectCall		= 109,
		SendDtmf			= 110,
		Handoff				= 111,
		Conference			= 112,
		MakeCall_CallerUri	= 114,
		StartRecording		= 115,
		StopRecording		= 116,
		SuspendRecording	= 117,
		ResumeRecording		= 118,
		[WPToken.Object("SPCallParty", 5)]
		MoveCall			= 121,

		[Obsolete("may be reintroduced in the future; not used at the moment")]
		MakeCallAnonymous	= 180,
		[Obsolete("may be reintroduced in the future; not used at the moment")]
		MakeCallImpersonate	= 181,
		[WPToken.Object("SPCallParty", 4)]
		VerifyEID = 182,
		Module_CallProfile_View = 190,

		// Names the services use.
		AllowMakeCall = MakeCall, AllowBlindTransfer = BlindTransfer, AllowHoldCall = HoldCall, AllowUnholdCall = UnholdCall,
		/// <summary>
		/// Aliases share values, so turning a number back into a name may give either spelling;
		/// CreateConference and AllowConference equal Conference, and StartCallRecording and
		/// CallRecording equal StartRecording.
		/// </summary>
		AllowTransfer = Transfer, AllowPickCall = PickCall, AllowAcceptCall = AcceptCall, AllowAnswerCall = AnswerCall,
		AllowDisconnectCall = DisconnectCall, AllowSendDtmf = SendDtmf, AllowHandoff = Handoff, AllowConference = Conference,
		CreateConference = Conference, StartCallRecording = StartRecording, CallRecording = StartRecording,
		/// <summary>
		/// These caller-ID aliases point at the two obsolete codes, 180 and 181.
		/// </summary>
		MakeCall_AnonymousCallerId = MakeCallAnonymous, MakeCall_ImpersonatedCallerId = MakeCallImpersonate
	}
}
