/*
 * Media transport with change notification: names, an enable switch, remote and local endpoints, a
 * ConnectionState, and a statistics snapshot.
 */
using System.ComponentModel;
using System.Net;

using Welnolin.Net;
using Welnolin.LanbeNo.Connections;

namespace Welnolin.LanbeNo.Softphone
{
	/// <summary>
	/// A media transport.
	/// </summary>
	public interface SPMediaTransport : INotifyPropertyChanged
	{
		string DisplayName { get; }

		bool Enabled { get; set; }

		TransportAddress RemoteEndPoint { get; }

		IPEndPoint LocalEndpoint { get; }

		ConnectionState State { get; }

		string TransportName { get; }

		Snapshot SnapshotStatistics();
	}
}
