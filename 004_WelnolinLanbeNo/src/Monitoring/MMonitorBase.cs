/*
 * Common base for monitors: a permission-typed WPObject with a monitor State and a Master found
 * among its parents.
 */
using Welnolin.LanbeNo.Schema;
using Welnolin.LanbeNo.Schema.Monitoring;
using Newtonsoft.Json;
using System;

namespace Welnolin.LanbeNo.Monitoring
{
	public abstract class MMonitorBase<T> : WPObject<T>, MMonitorBase
		where T : struct, IComparable
	{
		private MonitorState m_state;

		#region Public Properties

		public MMasterMonitor Master
		{
			// Looked up on each access, not cached.
			get { return GetParentToRoot<MMasterMonitor>(); }
		}

		public MonitorState State
		{
			get { return m_state; }
			internal set
			{
				// MDataObjectMonitor reacts to this change when the value becomes Online.
				SetPropertyComparableStruct(ref m_state, value);
			}
		}

		#endregion

		internal MMonitorBase(LogWriter log, WPContext cx)
			: base(log, cx)
		{
		}
	}
}
