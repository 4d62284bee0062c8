using System;
using System.ComponentModel;

using dt = Welnolin;

namespace Welnolin.LanbeNo.DataObjects.Classes
{
	/// <summary>
	/// Type of message.
	/// </summary>
	[System.ComponentModel.DefaultValue(MessageType.Unknown)]
	public enum MessageType
	{
		/// <summary>
		/// Unknown is 0; every type after VoiceMail is tagged with the message token version 2.
		/// </summary>
		Unknown,

		/// <summary>
		/// A voice message.
		/// </summary>
		VoiceMail,

		/// <summary>
		/// A fax message.
		/// </summary>
		[WPToken.DataObject("message", 2)]
		Fax,

		/// <summary>
		/// An operator message.
		/// </summary>
		[WPToken.DataObject("message", 2)]
		Operator,

		/// <summary>
		/// An email message.
		/// </summary>
		[WPToken.DataObject("message", 2)]
		Email,

		/// <summary>
		/// A HVD message.
		/// </summary>
		[WPToken.DataObject("message", 2)]
		HVD,

		/// <summary>
		/// An SMS message.
		/// </summary>
		[WPToken.DataObject("message", 2)]
		SMS,

		/// <summary>
		/// A pager message.
		/// </summary>
		[WPToken.DataObject("message", 2)]
		Pager,
		
		/// <summary>
		/// A call recording.
		/// </summary>
		[WPToken.DataObject("message", 2)] // TEN-4362
		CallRecording,

		/// <summary>
		/// A Talking Identifying Alert message.
		/// </summary>
		[WPToken.DataObject("message", 2)] // TEN-9493
		TID,
	}
}
