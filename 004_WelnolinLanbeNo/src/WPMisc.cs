using System;
using System.ComponentModel;

using dtc = Welnolin.Collections;

namespace Welnolin.LanbeNo
{

/// <summary>
/// Authentication approach type.
/// </summary>
public enum AuthenticationMethod
{
	/// <summary>
	/// Integrated into LanbeNo (legacy, needs Toolbox authentication option).
	/// </summary>
	Integrated,

	/// <summary>
	/// Custom (new, requires AAA server).
	/// </summary>
	Custom
}

/// <summary>
/// Communication profile option.
/// </summary>
[Obsolete("not used anymore")]
public enum CommunicationProfile
{
	/// <summary>
	/// JSON-RPC over WebSockets.
	/// </summary>
	WebSocket_JsonRpc,

	/// <summary>
	/// JSON-RPC over secure WebSockets.
	/// </summary>
	WebSocketSecure_JsonRpc,

	/// <summary>
	/// JSON-RPC over HTTP.
	/// </summary>
	HttpLongPolling_JsonRpc,

	/// <summary>
	/// JSON-RPC over secure HTTP.
	/// </summary>
	HttpsLongPolling_JsonRpc
}

/// <summary>
/// System availability.
/// </summary>
[DefaultValue(ServerSystemStatus.Unknown)]
public enum ServerSystemStatus
{
	/// <summary>
	/// Normal operation.
	/// </summary>
	Normal,

	/// <summary>
	/// Lanbeno is currently shutting down.
	/// </summary>
	Shutdown,

	/// <summary>
	/// Lanbeno is about to shut down as soon as all active sessions are logged off (graceful shutdown).
	/// </summary>
	PendingShutdown,

	/// <summary>
	/// Unknown system status.
	/// </summary>
	Unknown = Int32.MaxValue
}

/// <summary>
/// LanbeNo capability, see <see cref="WPSystem.Capabilities"/>.
/// </summary>
public enum WPCapability
{
	/// <summary>
	/// Phone control.
	/// </summary>
	PhoneControl,

	/// <summary>
	/// Integrated soft phone.
	/// </summary>
	Softphone
}

/// <summary>
/// The class of error which is passed in <see cref="WPContextError.ErrorClass"/>.
/// </summary>
public enum WPContextErrorClass
{
	/// <summary>
	/// Something went wrong in communication between client and Server. This could be any error occurring as a result of asynchronous communication.
	/// </summary>
	CommunicationError,

	/// <summary>
	/// This result indicated that the synchronous request could not be performed efficiently. This error code can always be returned, even if the platform4 is able to
	/// let a request continue to the defined timeout.
	/// </summary>
	RequestFailure,

	/// <summary>
	/// This timeout value indicating that the request cannot be performed within a defined timeout may only occur synchronous request.
	/// </summary>
	RequestTimeout,

	/// <summary>
	/// This value is return inside a simple message, used by majority of the Lanbeno server asset as notifier.
	/// </summary>
	SimpleMessage
}


/// <summary>
/// Indicator of local error cause.
/// </summary>
public enum WPLocalErrorCause
{
	/// <summary>
	/// Zero, and so the default value of the enum.
	/// </summary>
	Success,
	/// <summary>
	/// Timeout.
	/// </summary>
	TimeOut,
	/// <summary>
	/// Bad request parameters by the API client.
	/// </summary>
	BadRequest,
	/// <summary>
	/// Internal parsing error.
	/// </summary>
	BadResponse,
	/// <summary>
	/// Peer side exception.
	/// </summary>
	RemoteError
}

}
