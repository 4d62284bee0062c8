using Welnolin.LanbeNo.Connections;
using Welnolin.LanbeNo.Presence;
using Welnolin.LanbeNo.Schema;
using Welnolin.LanbeNo.Schema.Telephony;
using System;
using System.Threading.Tasks;

namespace Welnolin.LanbeNo.Telephony
{
	/// <summary>Contains the current status of a group.</summary>
	public sealed class TGroupStatus : WPObject
	{
		/// <summary>Holds the type identifier for this type.</summary>
		public const string NAME = @"TGroupStatus";

		private PresenceStatus? m_availability;
		private string? m_description;
		private int? m_maxQueueSize;
		/// <summary>
		/// ModeId reads null until the first set, even though its type is not declared nullable.
		/// </summary>
		private string m_modeId = null!;
		private Uri? m_Overflow;
		private int? m_queueTimeSeconds;
		private GroupRingMode? m_ringMode;
		private GroupModeSource? m_source;
		private string? m_title;

		/// <summary>Indicates whether the group is available to take new calls.</summary>
		public PresenceStatus? Availability
		{
			// The setters are internal, so only code in this assembly fills in these values;
			// callers outside it can only read them or request a mode change.
			internal set => SetPropertyNullableStruct(ref m_availability, value);
			get => m_availability;
		}

		/// <summary>Contains a full description of the group.</summary>
		public string? Description
		{
			internal set => SetPropertyEquatable(ref m_description, value);
			get => m_description;
		}

		/// <summary>Contains the group this status specifies.</summary>
		public TGroupMembership? Group => Parent as TGroupMembership;

		/// <summary>Contains the maximum number of calls the group's queue will hold
		/// when they cannot be answered immediately.</summary>
		public int? MaxQueueSize
		{
			internal set => SetPropertyNullableEquatableStruct(ref m_maxQueueSize, value);
			get => m_maxQueueSize;
		}

		/// <summary>Contains the mode to use when ringing a group member.</summary>
		public string ModeId
		{
			internal set => SetPropertyEquatable(ref m_modeId, value);
			get => m_modeId;
		}

		/// <summary>Indicates the type of object. Typically used when
		/// a <see cref="WPObject"/> is used as a base type for multiple data types.</summary>
		public override string ObjectType => NAME;

		/// <summary>Contains the overflow to use when the group has no available
		/// queue places.</summary>
		public Uri? Overflow
		{
			internal set => SetPropertyDirect(ref m_Overflow, value);
			get => m_Overflow;
		}

		/// <summary>Contains the maximum time in the group's queue before
		/// diverting to the overflow number (if any).</summary>
		public int? QueueTimeSeconds
		{
			internal set => SetPropertyNullableEquatableStruct(ref m_queueTimeSeconds, value);
			get => m_queueTimeSeconds;
		}

		/// <summary>Contains the <see cref="GroupRingMode"/> to this group stats.</summary>
		public GroupRingMode? RingMode
		{
			internal set => SetPropertyNullableStruct(ref m_ringMode, value);
			get => m_ringMode;
		}

		/// <summary>Contains the source of the group mode identifier.</summary>
		public GroupModeSource? Source
		{
			internal set => SetPropertyNullableStruct(ref m_source, value);
			get => m_source;
		}

		/// <summary>Contains the optional description of the group.</summary>
		public string? Title
		{
			internal set => SetPropertyDirect(ref m_title, value);
			get => m_title;
		}

		/// <summary>
		/// Constructs a new instance of <see cref="TGroupStatus"/>.
		/// </summary>
		/// <param name="cx">The execution context for the group status returned from the server.</param>
		internal TGroupStatus(LogWriter log, WPContext cx) : base(log, cx)
		{
		}

		/// <summary>Instructs the server to return the group the a pattern-based mode,
		/// that is to revert to its original state as per the configuration.</summary>
		/// <remarks>
		/// <para>In the LanbeNo Server configuration, the default mode for a group is
		/// "Scheduled". Setting this mode will restore this configured mode (according to the
		/// punch cards defined in configuration). 
		/// </para>
		/// </remarks>
		public Task<WPResult> RevertToSchema()
		{
			p_Log.Verbose(@"RevertToSchema()");
			// This fixed mode identifier goes through SetMode, so it gets the same validation,
			// target choice and result handling as any other mode change.
			return SetMode(@"d8563a86-d72d-43ee-b4d4-6a140b70972c");
		}

		/// <summary>Instructs the server to change the mode for this group.</summary>
		/// <param name="modeId">Identifies a valid mode to set to.</param>
		/// <remarks>
		///	<para>If the current connection is monitoring multiple groups, specifying the ID of
		///	one of the groups to <see cref="WPConnection.MonitorAsync"/> should apply the mode
		///	change to the monitored group. If
		///	that is, say, two group status changes pushed from the server then calling SetMode
		///	will set the mode of the first, not the second notification. Otherwise instantiate a
		///	new property set via <see cref="WPConnection.CreateGroupStatus(string)"/>.
		///	</para>
		/// </remarks>
		public async Task<WPResult> SetMode(string modeId)
		{
			// A null or empty mode is rejected here, before anything is logged or sent.
			Constraints.NotNullOrEmpty(modeId);
			// The check keeps the message string from being built when verbose logging is off.
			if (p_Log.IsVerboseEnabled)
			{
				p_Log.Verbose(@"SetMode(" + modeId + @")");
			}

			// The request targets the owning group when this status belongs to a TGroupMembership;
			// otherwise it targets this status object itself, so a standalone status still names a
			// target.
			WPObject target = Parent is TGroupMembership ? (TGroupMembership)Parent : this;
			var setGroupMode = new TGroupSetModeRequest
			{
				Target = new WPTarget(target),
				ModeId = modeId
			};
			var sendRes = await Context.Connection.SendAsync<TGroupSetModeResponse>(this,
				setGroupMode).SuppressContextFlow();
			// Only the result part of the response reaches the caller; any other response content
			// is dropped here.
			return sendRes.Result;
		}
	}
}
