using dtc = Welnolin.Collections;

namespace Welnolin.LanbeNo
{
/// <summary>
/// Provides a client with means to react when certain actions occur in the LanbeNo system.
/// 
/// <para>
/// Implement <see cref="Welnolin.LanbeNo.ICustomAction"/> in order to create a new custom
/// event (with execution criteria).
/// </para>
/// 
/// <para>
/// The criteria is defined with <see cref="Welnolin.LanbeNo.ICustomAction.ShouldExecute"/> and the
/// action itself with <see cref="ICustomAction.Execute"/>.
/// </para>
/// </summary>
/// <example>
/// Execution of an <c>Dashboard</c> application when an incoming call event occurs in the WP system:
/// <code escaped="true">
/// using System;
/// using System.Diagnostics;
///
/// using Welnolin.LanbeNo;
/// using Welnolin.LanbeNo.Telephony;
///
/// class LaunchDashboardAction : ICustomAction
/// {
/// 	public CustomActionType ActionType { get; }
/// 	public string CommonName { get; }
/// 	public string ObjectId { get; }
/// 
///		public WPResult Execute(IEntity entity)
///		{
///			try
///			{
///				Process.Start("Welnolin.LanbeNo.Dashboard.exe");
///				// Will be thrown if the Dashboard application cannot be found
///			}
///			catch (FileNotFoundException fnfe)
///			{
///				// Catch exception and return WPResult
///				return WPResult.FromException(fnfe);
///			}
/// 		// Continue below ...
/// 	}
///
/// 	public bool ShouldExecute(IEntity entity)
/// 	{
/// 		// Only execute when there's an <c>WPIncommingCallEvent</c> event which has state Ringing
///			if (entity?.ObjectType == WPIncommingCallEvent.ObjectTypeName && ((WPIncommingCallEvent)entity).State == SPCallState.Ringing)
///				return true;
///				
///			return false;
/// 	}
/// }
/// </code>
/// </example>
/// <remarks>
/// Welnolin do not recommend running complex and time consuming code when working with events.
/// </remarks>
public enum CustomActionTypeId
{
	/// <summary>
	/// Not set, reserved value.
	/// </summary>
	Unknown						= 0,

	/// <summary>
	/// Trigger on incomming call events.
	/// </summary>
	WPIncommingCallEvent		= 1,

	/// <summary>
	/// Trigger on answered call event.
	/// </summary>
	WPAnsweredCallEvent			= 2,

	/// <summary>
	/// Trigger on hang up call events.
	/// </summary>
	WPCallHangupEvent			= 3,

	/// <summary>
	/// Trigger on call rejected events.
	/// </summary>
	WPCallRejectEvent			= 4,

	/// <summary>
	/// Trigger on phone number search events.
	/// </summary>
	WPPhoneNumberSearch			= 5,

	/// <summary>
	/// Trigger on contact search events.
	/// </summary>
	WPContactSearch				= 6,

	/// <summary>
	/// Trigger on log on events.
	/// </summary>
	WPAppLogonEvent				= 7,

	/// <summary>
	/// Trigger on log off events.
	/// </summary>
	WPAppLogoffEvent			= 8,

	/// <summary>
	/// Trigger on new voicemail events.
	/// </summary>
	WPNewVoicemailEvent			= 9,

	/// <summary>
	/// Trigger on missed call events.
	/// </summary>
	WPMissedCallEvent			= 10,

	/// <summary>
	/// Trigger on new call in empty group events.
	/// </summary>
	WPNewCallInEmptyGroupEvent	= 11
}

}
