using Welnolin.Collections;

namespace Welnolin.LanbeNo.Softphone
{
	/// <summary>
	/// Call association.
	/// </summary>
	[System.ComponentModel.DefaultValue(SPCallAssociation.Unknown)]
	public enum SPCallAssociation
	{
		/// <summary>
		/// The origin caller (active line).
		/// </summary>
		Caller,
		/// <summary>
		/// The number dialed in the controler.
		/// </summary>
		DialedNumber,
		/// <summary>
		/// Paged to this controller.
		/// </summary>
		PagedExtension,
		/// <summary>
		/// Invited to conference.
		/// </summary>
		ConferenceInvite,
		/// <summary>
		/// Forwarded call.
		/// </summary>
		Forwarded,
		/// <summary>
		/// Call waiting for transfer.
		/// </summary>
		Transfer,
		/// <summary>
		/// Remind to call.
		/// </summary>
		Reminder,
		/// <summary>
		/// Unknown.
		/// </summary>
		Unknown
	}
}
