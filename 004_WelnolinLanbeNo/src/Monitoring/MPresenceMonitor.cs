using System;
using System.Threading.Tasks;
using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.DataObjects.Classes;
using Welnolin.LanbeNo.Presence;
using Welnolin.LanbeNo.Schema.Presence;

namespace Welnolin.LanbeNo.Monitoring
{
	/// <summary>
	/// A monitor for aggregating multiple user's presence information and single sign on user's presence information
	/// (including ucwa individual user presence from unified communications web application-enabled systems such as Skype
	/// for Business)
	/// </summary>
	/// <seealso cref="WPObject.GetDescendents{T}(bool, Predicate{T})"/>
	public sealed class MPresenceMonitor : MMonitorBase<MPresencePermission>
	{
		/// <summary>
		/// <see cref="WPObject.ObjectType"/>
		/// </summary>
		public new const string NAME = "MPresenceMonitor";

		/// <summary>
		/// Setters raise change notifications only when the value differs.
		/// </summary>
		private DataObjectReference m_ActivityTemplate;
		/// <summary>
		/// Gets the activity field associated with the presence, if any.
		/// </summary>
		/// <value>the activity field, or a reference to no object if there is none</value>
		/// <seealso cref="MActivityField"/>
		public DataObjectReference ActivityTemplate
		{
			get { return m_ActivityTemplate; }
			internal set { this.SetPropertyEquatable(ref m_ActivityTemplate, value, "ActivityTemplate"); }
		}
		private DeviceClassForwardingKind m_deviceForwardingClass;
		/// <summary>
		/// Gets the device forwarding class this presence represents, if any.
		/// </summary>
		/// <value>the forwarding class</value>
		public DeviceClassForwardingKind DeviceClassForwarding
		{
			get { return m_deviceForwardingClass; }
			internal set { this.SetPropertyComparableStruct(ref m_deviceForwardingClass, value, "DeviceClassForwarding"); }
		}
		/// <summary>
		/// Gets whether or not <see cref="Time"/> is known.
		/// </summary>
		/// <value>if true, then <see cref="Time"/> is known, otherwise the time is unknown</value>
		public bool HaveTime
		{
			// DateTime.MinValue doubles as the "unknown" marker, so a real expiry at that instant
			// cannot be represented.
			get { return default(DateTime) != m_time; }
		}
		/// <summary>
		/// <see cref="WPObject.ObjectType"/>
		/// </summary>
		public override string ObjectType
		{
			get { return NAME; }
		}
		private PresenceStatus m_status;
		/// <summary>
		/// Gets the status for the monitored target.
		/// </summary>
		/// <value>the status</value>
		public PresenceStatus Status
		{
			get { return m_status; }
			internal set { this.SetPropertyComparableStruct(ref m_status, value, "Status"); }
		}
		private string m_statusTitle;
		/// <summary>
		/// Gets the status description for the monitored target.
		/// </summary>
		/// <value>the status description</value>
		public string StatusTitle
		{
			get { return m_statusTitle; }
			internal set { this.SetPropertyEquatable(ref m_statusTitle, value, "StatusTitle"); }
		}
		private DateTime m_time;
		/// <summary>
		/// Gets the absolute time the presence information will expire at.
		/// This is equivalent to <see cref="ToTime"/> if <see cref="HaveTime"/> returns true, in that case.
		/// Otherwise it is a default instance.
		/// </summary>
		/// <value>the time information will expire, or a default instance</value>
		/// <seealso cref="ToTime"/>
		/// <seealso cref="HaveTime"/>
		internal DateTime Time
		{
			get { return m_time; }
			set { this.SetPropertyEquatableStruct(ref m_time, value, "Time"); }
		}
		private string m_title;
		/// <summary>
		/// Gets the title set by the user.
		/// </summary>
		/// <value>the title the user has set the presence to have, or this instance is unknown or no title is set</value>
		public string Title
		{
			get { return m_title; }
			internal set { this.SetPropertyEquatable(ref m_title, value, "Title"); }
		}

		/// <summary>
		/// Gets the amount of time from <see cref="Time"/>.
		/// </summary>
		/// <value>the date time instance that represents <see cref="Time"/>, or null if <see cref="HaveTime"/> returns
		/// false</value>
		public DateTime? ToTime
		{
			// Mirrors HaveTime: the default value maps to null.
			get { return (default(DateTime) != m_time) ? (DateTime?)m_time : default(DateTime?); }
		}
		private MUcwaStatus m_UcwaStatus;
		/// <summary>
		/// Gets any ucwa instance information if applicable.
		/// </summary>
		/// <value>the ucwa information, or null if this monitor is not backed by a ucwa instance</value>
		public MUcwaStatus UcwaStatus { get { return m_UcwaStatus; } }
		private string m_userTitle;
		/// <summary>
		/// Gets the title the user has set to represent their presence.
		/// </summary>
		/// <value>the title the user has set, or this instance is unknown or no title is set</value>
		public string UserTitle
		{
			get { return m_userTitle; }
			internal set { this.SetPropertyEquatable(ref m_userTitle, value, "UserTitle"); }
		}

		internal MPresenceMonitor(LogWriter log, WPContext cx) : base(log, cx)
		{
		}

		/// <summary>
		/// Stops monitoring this target.
		/// </summary>
		/// <returns>the result</returns>
		public async Task<WPResult> ClearPresenceAsync()
		{
			PresenceClearRequest req = new PresenceClearRequest()
			{
				Target = new Schema.WPTarget(this),
			};
			var result = await Context.Connection.SendAsync<PresenceClearResponse>(this, req).SuppressContextFlow();
			return result.Result;
		}

		/// <summary>
		/// <inheritdoc cref="MMonitorBase{TPermission}.OnChildAdded(WPObject)"/>
		/// </summary>
		/// <param name="obj">the child object that was added</param>
		protected override void OnChildAdded(WPObject obj)
		{
			MUcwaStatus status;
			if (null != (status = obj as MUcwaStatus))
			{
				// Only the most recent ucwa child is kept; a second one replaces the first.
				m_UcwaStatus = status;
				InvokePropertyChangedImmediate("UcwaStatus");
			}
		}
		/// <summary>
		/// <inheritdoc cref="MMonitorBase{TPermission}.OnChildRemoved(WPObject)"/>
		/// </summary>
		/// <param name="obj">the child object that is being removed</param>
		protected override void OnChildRemoved(WPObject obj)
		{
			// A reference comparison ensures only the current ucwa child clears the property.
			if (m_UcwaStatus == obj)
			{
				m_UcwaStatus = null;
				InvokePropertyChangedImmediate("UcwaStatus");
			}
		}

		/// <summary>
		/// <inheritdoc cref="WPObject.OnPropertyChanged(string)"/>
		/// </summary>
		/// <param name="propertyName">the name of the property that changed</param>
		protected override void OnPropertyChanged(string propertyName)
		{
			// ToTime is derived from Time, so binding listeners need a separate notification when
			// Time changes.
			if ("Time" == propertyName) InvokePropertyChanged("ToTime");
		}
	}
}
