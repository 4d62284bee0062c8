/*
 * Packet statistics for one media class with change notification: dropped and inspected packets,
 * delta minimum, maximum and average, and unsigned totals.
 */
using System.ComponentModel;

namespace Welnolin.LanbeNo.Softphone
{
	/// <summary>
	/// Media statistics for a media class.
	/// </summary>
	public interface SPMediaStatistics : INotifyPropertyChanged
	{
		int AverageDelta { get; }

		SPMediaClass Class { get; }

		int DroppedPackets { get; }

		int PacketsInspected { get; }

		int MinDelta { get; }

		int MaxDelta { get; }

		uint TotalOctetCount { get; }

		uint TotalPacketCount { get; }
	}
}
