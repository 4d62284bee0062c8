namespace Welnolin.LanbeNo.Connections
{
/// <summary>
/// Represents the current state of a connection object.
/// </summary>
public enum ConnectionState
{
	/// <summary>
	/// Connection is closed.
	/// </summary>
	Closed,

	/// <summary>
	/// Connection is opening.
	/// </summary>
	Connecting,

	/// <summary>
	/// Connection is open.
	/// </summary>
	Open,

	/// <summary>
	/// Connection is closing.
	/// </summary>
	Closing,

	Reconnecting,

	Failed,

	New = Closed,

	Connected = Open,
}

}
