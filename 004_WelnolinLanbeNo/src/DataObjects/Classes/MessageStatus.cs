using System.ComponentModel;

using dt = Welnolin;

namespace Welnolin.LanbeNo.DataObjects.Classes
{
	[System.ComponentModel.DefaultValue(MessageStatus.Unknown)]
	public enum MessageStatus
	{
		/// <summary>
		/// Members carrying the DataObject attribute should only be appended after existing values
		/// so numbers stay stable.
		/// </summary>
		Unknown,

		/// <summary>
		/// This message is flagged as new in the associated mailbox and has not been listened to.
		/// </summary>
		New,

		/// <summary>
		/// This message is flagged as old in the associated mailbox and has been listened to.
		/// </summary>
		Old,

		/// <summary>
		/// This message has been deleted from the associated mailbox.
		/// </summary>
		Removed,

		/// <summary>
		/// This message has been saved as new message in the associated mailbox.
		/// </summary>
		SavedAsNew,

		/// <summary>
		/// This message has been archived in the associated mailbox.
		/// </summary>
		Archived,

		/// <summary>
		/// This message is flagged as New. The message has not been listened to. (Parsed for displaying of car message notification only).
		/// </summary>
		[WPToken.DataObject("message", 4)]
		CheckedIn,

		/// <summary>
		/// This message is flagged as Old. The message has been listened to. (Parsed for displaying of car message notification only).
		/// </summary>
		[WPToken.DataObject("message", 4)]
		CheckedOut,

		/// <summary>
		/// This message has been listened to by user. (Used by CallFlow and MessageIVR specifically).
		/// </summary>
		[WPToken.DataObject("message", 4)]
		UserListened,

		/// <summary>
		/// Used in conjuction with <see cref="MessageType.Email"/> to indicate whether a Voice Forward Email has been forwarded or not.
		/// </summary>
		[WPToken.DataObject("message", 4)]
		Forwarded,

		Deleted = Removed,

	}
}
