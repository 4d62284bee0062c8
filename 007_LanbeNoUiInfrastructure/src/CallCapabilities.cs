using System;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// An enumeration of bitwise flags indicating the actions that are
    /// available to the user of a particular softphone implementation.
    /// </summary>
    [Flags]
	public enum CallCapabilities : int
	{
		/// <summary>
		/// No capabilities are supported with this softphone implementation.
		/// </summary>
		None = 0,

		/// <summary>
		/// The softphone implementation supports the ability to accept incoming calls.
		/// </summary>
		Accept = 0x0001,

		/// <summary>
		/// The softphone implementation supports the ability to answer incoming calls.
		/// </summary>
		Answer = 0x0002,

		/// <summary>
		/// The softphone implementation supports the ability to end an existing call.
		/// </summary>
		Hangup = 0x0004,

		/// <summary>
		/// If set, the current user can forward incoming calls to someone else.
		/// </summary>
		Forward = 0x0008,

		/// <summary>
		/// The softphone implementation supports the ability to hold an existing call.
		/// </summary>
		Hold = 0x0010,

		/// <summary>
		/// The softphone implementation supports the ability to unhold and existing call.
		/// </summary>
		Unhold = 0x0020,

		/// <summary>
		/// The softphone implementation supports the ability to record an existing call.
		/// </summary>
		Record = 0x0040,

		/// <summary>
		/// The softphone implementation supports the ability to send DTMF to the other party on a call.
		/// </summary>
		Dtmf = 0x0080,

		/// <summary>
		/// The softphone implementation supports the ability to mute the microphone for a call.
		/// </summary>
		Mute = 0x0100,

		/// <summary>
		/// The softphone implementation supports the ability to create, manage and divert back conferences.
		/// </summary>
		Conference = 0x0200,

		/// <summary>
		/// The softphone implementation supports the ability to manage the microphone and speaker.
		/// </summary>
		SpeakerPhone = 0x0400,

		/// <summary>
		/// The softphone implementation supports the ability to respond to CRCs.
		/// </summary>
		VerifyCaller = 0x0800,

		/// <summary>
		/// The softphone implementation supports the ability to divert calls to mobile devices
		/// </summary>
		ForwardToMobile = 0x1000,

		CanPark = 0x2000,

		CanUnpark = 0x4000,

		CanSkip = 0x8000,

		CanCallbackMobile = 0x10000
	}
}
