using dt = Welnolin;

namespace Welnolin.LanbeNo.DataObjects.Classes
{
	/// <summary>
	/// Gateway device classes.
	/// </summary>
	public enum GatewayDeviceClass
	{
		/// <summary>
		/// No gateway device class.
		/// </summary>
		None			= 0,

		/// <summary>
		/// Represents a mobile gateway device class.
		/// </summary>
		Mobile			= 1,

		/// <summary>
		/// Represents a MDR gateway device class.
		/// </summary>
		MDR				= 2,

		/// <summary>
		/// Represents a MEX gateway device class.
		/// </summary>
		MEX				= 3,

		/// <summary>
		/// Represents a transferred mobile gateway device class.
		/// </summary>
		TransferredMobile	= 4,

		/// <summary>
		/// Represents a transferred fixed gateway device class.
		/// </summary>
		TransferredFixed	= 5,

		/// <summary>
		/// Represents a softphone gateway device class.
		/// </summary>
		Softphone			= 6,

		/// <summary>
		/// Represents an unknown gateway device class.
		/// </summary>
		Unknown		= 7,

		CellPhone		= Mobile,
		ExternalPhone	= TransferredMobile,
	}
}
