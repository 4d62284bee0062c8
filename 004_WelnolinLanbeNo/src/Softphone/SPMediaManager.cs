using System.Collections.Generic;
using System.ComponentModel;

namespace Welnolin.LanbeNo.Softphone
{
	/// <summary>
	/// Provides access to the media transports and media statistics.
	/// </summary>
	public interface SPMediaManager : INotifyPropertyChanged
	{
		/// <summary>
		/// Retrieves the currently active media transport.
		/// </summary>
		SPMediaTransport CurrentTransport { get; }

		/// <summary>
		/// Retrieves a list of all available media transports on the host machine.
		/// If no transports are present the catalog is empty.
		/// </summary>
		IReadOnlyList<SPMediaTransport> GetAvailableTransports();

		/// <summary>
		/// Retrieves the media statistics for the given media class.
		/// </summary>
		SPMediaStatistics GetStatistics(SPMediaClass @class);
	}
}
