/*
 * Holds a line's aggregate state and its busy, no-answer and unconditional forwarding numbers as
 * plain strings. Values are set internally through the base helpers. Unlike MLineMonitor, it has
 * no calls, call profiles, parties or commands.
 */
using Welnolin.LanbeNo.Softphone;

namespace Welnolin.LanbeNo.Monitoring
{
	public sealed class MLineSSMonitor : MMonitorBase<MLineMonitorPermission>
	{
		public const string NAME = "MLineSSMonitor";

		// Aggregates
		private SPLineState m_aggregateLineState;

		// Call Forwarding Numbers
		private string m_forwardBusy;
		/// <summary>
		/// Forwarding numbers are strings passed through the equatable helper, not Uri values as in
		/// MLineMonitor.
		/// </summary>
		private string m_forwardNoAnswer;
		private string m_forwardUnconditional;

		#region Public Properties -- Aggregates

		public SPLineState AggregateLineState
		{
			get { return m_aggregateLineState; }
			internal set
			{
				SetPropertyComparableStruct(ref m_aggregateLineState, value);
			}
		}

		#endregion

		#region Public Properties -- Call Fowarding Numbers

		public string ForwardBusy
		{
			get { return m_forwardBusy; }
			internal set
			{
				SetPropertyEquatable(ref m_forwardBusy, value);
			}
		}

		public string ForwardNoAnswer
		{
			get { return m_forwardNoAnswer; }
			internal set
			{
				SetPropertyEquatable(ref m_forwardNoAnswer, value);
			}
		}

		public string ForwardUnconditional
		{
			get { return m_forwardUnconditional; }
			internal set
			{
				SetPropertyEquatable(ref m_forwardUnconditional, value);
			}
		}

		#endregion

		#region MMonitorBase -- Virtual Members

		public override string ObjectType => NAME;

		#endregion

		internal MLineSSMonitor(LogWriter log, WPContext cx)
			: base(log, cx)
		{
		}
	}
}
