using System.ComponentModel;

namespace Welnolin.LanbeNo.Softphone
{
	/// <summary>
	/// The origin of the call.
	/// </summary>
	[System.ComponentModel.DefaultValue(SPCallOrigin.Unknown)]
	public enum SPCallOrigin
	{
		/// <summary>
		/// The call originates from this local endpoint.
		/// </summary>
		Local = 0,
		/// <summary>
		/// The call originates from a remote endpoint.
		/// </summary>
		Remote = 1,
		/// <summary>
		/// Unknown call origin.
		/// </summary>
		Unknown = 2,

		Incoming = Remote,
		Outgoing = Local
	}
}
