using System.ComponentModel;

using dt = Welnolin;

namespace Welnolin.LanbeNo.DataObjects.Classes
{
	/// <summary>
	/// A reference to the LanbeNo service the client is connected to.
	/// </summary>
	[System.ComponentModel.DefaultValue(ServiceName.Unknown)]
	public enum ServiceName
	{
		/// <summary>
		/// Reference to the CTI service.
		/// </summary>
		CTI = 0,

		/// <summary>
		/// Reference to the Operator service.
		/// </summary>
		Operator = 1,

		/// <summary>
		/// Reference to the ITS service.
		/// </summary>
		Softphone = 2,

		/// <summary>
		/// Reference to the Voicemail service.
		/// </summary>
		Voicemail = 3,

		/// <summary>
		/// Unknown service.
		/// </summary>
		Unknown = 4
	}
}
