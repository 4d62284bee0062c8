using System;
using System.Threading.Tasks;

using Welnolin.LanbeNo.DataObjects.Classes;

namespace LanbeNo.Ui.Infrastructure
{
	/// <summary>
	/// Describes general characteristics and properties of a call history
	/// </summary>
	/// <remarks>
	/// <see cref="WorkLog"/> service objects are mapped to <see cref="ICallHistory" /> entities by the
	/// <see cref="CallHistory"/> class
	/// </remarks>
	public interface ICallHistory : IContentItem , IContentSearch
	{

		/// <summary>
		/// Title of the activity that was running when the call item was generated
		/// </summary>
		string ActivityTitle { get; }

		/// <summary>
		/// Cause of the work log entry generation
		/// </summary>
		/// <seealso cref="CallHistoryCause"/>
		CallHistoryCause Cause { get; }

		/// <summary>
		/// Call type defining the call
		/// </summary>
		CallHistoryType Type { get; }

		/// <summary>
		/// UTC Time of the component entity
		/// </summary>
		DateTime DateCreatedUtc { get; }

		/// <summary>
		/// Localized datetime string ot <see cref="DateCreatedUtc"/> for the presentation purpose
		/// </summary>
		string DateCreatedString { get; }

		/// <summary>
		/// The time of total calling operation was active resources
		/// </summary>
		TimeSpan Duration { get; }

		/// <summary>
		/// The time the call was waiting
		/// </summary>
		TimeSpan WaitTime { get; }

		/// <summary>
		/// The total duration time in a 2h/mm/ss format
		/// </summary>
		string FormattedDuration { get; }
		
		/// <summary>
		/// The total duration time in a 02h/00mm/00ss format
		/// </summary>
		string FormattedDurationShort { get; }
		
		/// <summary>
		/// The address of the remote party for this entry. RemoteAddressToCall is documented as
		/// identical to it, so a change to how this value is formed has to change the callback
		/// value the same way.
		/// </summary>
		string RemoteAddress { get; }
		
		/// <summary>
		/// Identical to <see cref="RemoteAddress"/> as the user provides the destination/callback number on the action, nor on the destination service
		/// </summary>
		string RemoteAddressToCall { get; }

		/// <summary>
		/// The remote party's name, the counterpart of RemoteAddress, just as AnsweredByName pairs
		/// with AnsweredByAddress and CompletaryName with CompletaryAddress.
		/// </summary>
		string RemoteName { get; }

		/// <summary>
		/// The user who reservated this history entry
		/// </summary>
		string ReservedByName { get; }
		
		/// <summary>
		/// The address of the user who activity completed the call
		/// </summary>
		string CompletaryAddress { get; }

		/// <summary>
		/// The name of the user who activity completed the call
		/// </summary>
		string CompletaryName { get; }

		/// <summary>
		/// The name of the user who actually answered the call
		/// </summary>
		string AnsweredByName { get; }

		/// <summary>
		/// Address of the user who answered the call
		/// </summary>
		string AnsweredByAddress { get; }

		/// <summary>
		/// Determines whether a callhistory point references a destination that was diverted by an activity
		/// </summary>
		bool IsMissedCall { get; }

		/// <summary>
		/// Determines whether a callhistory point references a destination that its forwarded calls were redirect to another destination
		/// </summary>
		bool IsCallForwarded { get; }

		/// <summary>
		/// Deletes the call history item.
		/// </summary>
		/// <returns>True or false depending on the success of the operation.</returns>
		Task<bool> DeleteAsync();
		
		/// <summary>
		/// Evalutes whether the current user can delete the call history item.
		/// </summary>
		/// <returns>True or false depending on whether the action is allowed.</returns>
		bool CanDelete();

		/// <summary>
		/// Initiates a call to the party corresponding to the wort log item
		/// </summary>
		/// <returns>True of false depending on the success of the call command.</returns>
		Task<bool> MakeCallAsync();

		/// <summary>
		/// Evaluates whether the user can call the party corresponding to the history item.
		/// </summary>
		/// <returns>True or false depending on the abilities of the service to initiate the call.</returns>
		bool CanMakeCall();

		/// <summary>
		/// Gets whether the item is available for the reservation right now
		/// </summary>
		bool CanReserveItem { get; }

		/// <summary>
		/// Gets whether the item is reserved by the current user or not
		/// </summary>
		/// <seealso cref="UnreserveAsync"/>
		/// <seealso cref="ReserveAsync"/>
		bool IsReservedByMe { get; }

		/// <summary>
		/// Gets whether the item is reserved by any user
		/// </summary>
		/// <remarks>Be sure to read <see cref="CanReserveItem"/></remarks>
		/// <seealso cref="ReservedByName"/>
		bool IsReserved { get; }

		/// <summary>
		/// Promotes the access rights to the item and reserves it for the current user
		/// </summary>
		/// <remarks>The user is presented as the reserver to all other callhistory consumers and the <see cref="ReservedByName"/> is set</remarks>
		Task<bool> ReserveAsync();
	
		/// <summary>
		/// Resigns the reservation on the item
		/// </summary>
		/// <remarks>The <see cref="ReservedByName"/> is cleared (or will be updated)</remarks>
		Task<bool> UnreserveAsync();

		/// <summary>
		/// A read-only flag, like the other Have members; this interface offers nothing that sets
		/// or re-checks it.
		/// </summary>
		bool HaveVerifiedIdentity { get; }

		/// <summary>
		/// Tells whether the entry carries a message, which ResolveMessageAsync loads as an
		/// IVoicemail using the history identifier and address.
		/// </summary>
		bool HaveMessage { get; }
		
		/// <summary>
		/// Loads a voicemail identified by the source history identifier and its address
		/// </summary>
		Task<IVoicemail> ResolveMessageAsync();
	}

}
