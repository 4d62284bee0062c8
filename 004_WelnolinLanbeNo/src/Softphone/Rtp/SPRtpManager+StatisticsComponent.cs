/*
 * Copies the receiver statistics from the RTP manager into bindable properties for one media
 * class. SPRtpManager.DataReceived passes each new receiver report to Update. Update copies seven
 * fields, and each one goes through Set. Set raises PropertyChanged only when the value really
 * changes, and it logs handler exceptions instead of rethrowing them. Dispose removes all
 * subscribers.
 */
using System;
using System.ComponentModel;
using Welnolin.LanbeNo.Sessions;
namespace Welnolin.LanbeNo.Softphone.Rtp
{
	internal sealed partial class SPRtpManager
	{
		public sealed class StatisticsComponent : SPMediaStatistics, INotifyPropertyChanged, IDisposable
		{
			private int					m_averageDelta;
			private readonly SPMediaClass	m_class;
			private int					m_droppedPackets;
			private readonly LogWriter	m_Log;
			private int					m_maxDelta;
			private int					m_minDelta;
			private int					m_packetsInspected;
			private uint				m_totalOctetCount;
			private uint				m_totalPacketCount;

			public event PropertyChangedEventHandler PropertyChanged;

			public int AverageDelta { get { return m_averageDelta; } set { Set("AverageDelta", ref m_averageDelta, value); } }
			public SPMediaClass Class { get { return m_class; } }
			public int DroppedPackets { get { return m_droppedPackets; } set { Set("DroppedPackets", ref m_droppedPackets, value); } }
			public int MaxDelta { get { return m_maxDelta; } set { Set("MaxDelta", ref m_maxDelta, value); } }
			public int MinDelta { get { return m_minDelta; } set { Set("MinDelta", ref m_minDelta, value); } }
			public int PacketsInspected { get { return m_packetsInspected; } set { Set("PacketsInspected", ref m_packetsInspected, value); } }
			public uint TotalOctetCount { get { return m_totalOctetCount; } set { Set("TotalOctetCount", ref m_totalOctetCount, value); } }
			public uint TotalPacketCount { get { return m_totalPacketCount; } set { Set("TotalPacketCount", ref m_totalPacketCount, value); } }

			public StatisticsComponent(LogWriter log, SPMediaClass @class)
			{
				m_Log = log;
				m_class = @class;
			}

			public void Dispose()
			{
				// Clearing the event drops every subscriber, so later Update calls still store the
				// values but notify no one.
				PropertyChanged = null;
			}
			public void Update(WPContext cx, SPRtpSocketStatistics.Stat stat)
			{
				// Each assignment may raise its own PropertyChanged, in this order, so a
				// subscriber that reads several properties can see a report that is only partly
				// copied.
				AverageDelta = stat.AverageDelta;
				DroppedPackets = stat.DroppedPackets;
				MaxDelta = stat.MaxDelta;
				MinDelta = stat.MinDelta;
				PacketsInspected = stat.PacketsInspected;
				TotalOctetCount = stat.TotalOctetCount;
				TotalPacketCount = stat.TotalPacketCount;

				var audioIn = cx.Session.Softphone.CurrentAudioCaptureDevice;
				var audioOut = cx.Session.Softphone.CurrentAudioPlaybackDevice;
			}

			/// <summary>
			/// The IComparable constraint lets equality be tested for both int and uint fields. A
			/// zero compare returns before assignment, so an identical report raises nothing; for
			/// example, DroppedPackets staying at 3 fires no event.
			/// </summary>
			private void Set<T>(string propertyName, ref T field, T value) where T : IComparable<T>
			{
				if (field.CompareTo(value) == 0) { return; }
				field = value;

				var evt = PropertyChanged;
				if (evt == null) { return; }

				// Handler exceptions are logged and swallowed, so a failing subscriber cannot stop
				// Update from copying the remaining fields.
				try
				{
					evt(this, new PropertyChangedEventArgs(propertyName));
				}
				catch (Exception ex)
				{
					m_Log.Error("failed to generate property changed event for property " + propertyName, ex);
				}
			}
		}
	}
}
