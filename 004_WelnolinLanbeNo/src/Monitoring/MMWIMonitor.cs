/*
 * Presents fax and voice message-waiting summaries as two readonly MessageSummary objects owned by
 * the monitor. A change inside either summary is raised again as a change of the matching summary
 * property. The obsolete string properties feed a summary line into the summary and announce both
 * the summary name and the line name.
 */
using Welnolin.LanbeNo.Messaging;

namespace Welnolin.LanbeNo.Monitoring
{
	public sealed class MMWIMonitor : MMonitorBase<NullPermission>
	{
		/// <summary>
		/// new hides an inherited NAME; ObjectType returns this value.
		/// </summary>
		public new const string NAME = "MMWIMonitor";

		readonly MessageSummary m_Fax = new MessageSummary("Fax");
		readonly MessageSummary m_Voice = new MessageSummary("Voice");

		public MessageSummary FaxMessageSummary
		{
			get { return m_Fax; }
		}

		[System.Obsolete("Do not use!")]
		public string FaxSummaryLine
		{
			get { return m_Fax.ToString(); }
			internal set
			{
				// The readonly summary is updated in place, so references held by callers keep
				// seeing current data.
				m_Fax.Update(value);

				InvokePropertyChanged(nameof(FaxMessageSummary));
				InvokePropertyChanged(nameof(FaxSummaryLine));
			}
		}

		public override string ObjectType => NAME;

		public MessageSummary VoiceMessageSummary
		{
			get { return m_Voice; }
		}

		[System.Obsolete("Do not use!")]
		public string VoiceSummaryLine
		{
			get { return m_Voice.ToString(); }
			internal set
			{
				m_Voice.Update(value);

				InvokePropertyChanged(nameof(VoiceMessageSummary));
				InvokePropertyChanged(nameof(VoiceSummaryLine));
			}
		}

		internal MMWIMonitor(LogWriter log, WPContext cx)
			: base(log, cx)
		{
			m_Fax.PropertyChanged += _PropertyChanged;
			m_Voice.PropertyChanged += _PropertyChanged;
		}

		private void _PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// Senders are told apart by reference; any other sender is ignored.
			if (m_Voice == sender)
			{
				InvokePropertyChanged(nameof(VoiceMessageSummary));
			}
			else if (m_Fax == sender)
			{
				InvokePropertyChanged(nameof(FaxMessageSummary));
			}
		}
	}
}
