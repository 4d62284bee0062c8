/*
 * Exposes one telephony line's state to clients: the aggregated busy reason and line state, the
 * call count, the call profile id and source for the fixed and the mobile device, the other and
 * completary party, and three forwarding targets. The internal setters let monitoring code push
 * values, and each one goes through one of the base SetProperty helpers. Two commands, move call
 * and pick call, send a softphone request targeted at this monitor over the context connection and
 * return the Result from the typed response.
 */
using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.Schema;
using Welnolin.LanbeNo.Schema.Softphone;
using Welnolin.LanbeNo.Softphone;
using Welnolin.LanbeNo.Telephony;
using System;
using System.Threading.Tasks;

namespace Welnolin.LanbeNo.Monitoring
{
	public sealed class MLineMonitor : MMonitorBase<MLineMonitorPermission>
	{
		public const string NAME = "MLineMonitor";

		// Aggregates
		private SPLineBusyReason m_aggregateLineBusyReason;
		private SPLineState m_aggregateLineState;

		// Calls
		private int m_callCount;

		// Call Profiles
		private string m_fixedDeviceCallProfileId;
		/// <summary>
		/// Each device's profile id and its source are separate properties and are set
		/// independently.
		/// </summary>
		private CallProfileSource m_fixedDeviceCallProfileSource;
		private string m_mobileDeviceCallProfileId;
		private CallProfileSource m_mobileDeviceCallProfileSource;

		// Call Forward Addresses
		private Uri m_otherPartyAddress;
		/// <summary>
		/// Each party is held twice, once as an address and once as a data object reference, and
		/// the two are set independently, so one can change without the other.
		/// </summary>
		private DataObjectReference m_otherPartyDOR;
		private Uri m_completaryAddress;
		private DataObjectReference m_completaryDOR;

		/// <summary>
		/// Forwarding targets are held as Uri here, whereas MLineSSMonitor keeps them as strings.
		/// </summary>
		private Uri m_forwardBusy;
		private Uri m_forwardNoAnswer;
		private Uri m_forwardUnconditional;

		#region Public Properties -- Aggregates

		/// <summary>
		/// Some members carry the WPToken.Object tag with this monitor's name and a number; others,
		/// such as AggregateLineState, carry none.
		/// </summary>
		[WPToken.Object(NAME, 2)]
		public SPLineBusyReason AggregateLineBusyReason
		{
			get { return m_aggregateLineBusyReason; }
			internal set
			{
				SetPropertyComparableStruct(ref m_aggregateLineBusyReason, value);
			}
		}

		public SPLineState AggregateLineState
		{
			get { return m_aggregateLineState; }
			internal set
			{
				SetPropertyComparableStruct(ref m_aggregateLineState, value);
			}
		}

		#endregion

		#region Public Properties -- Calls

		[WPToken.Object(NAME, 2)]
		public int CallCount
		{
			get { return m_callCount; }
			internal set { SetPropertyEquatableStruct(ref m_callCount, value); }
		}

		#endregion

		#region Public Properties -- Call Profiles

		[WPToken.Object(NAME, 3)]
		public string FixedDeviceCallProfileId
		{
			get { return m_fixedDeviceCallProfileId; }
			internal set { SetPropertyEquatable(ref m_fixedDeviceCallProfileId, value); }
		}

		[WPToken.Object(NAME, 3)]
		public CallProfileSource FixedDeviceCallProfileSource
		{
			get { return m_fixedDeviceCallProfileSource; }
			internal set { SetPropertyComparableStruct(ref m_fixedDeviceCallProfileSource, value); }
		}

		[WPToken.Object(NAME, 3)]
		public string MobileDeviceCallProfileId
		{
			get { return m_mobileDeviceCallProfileId; }
			internal set { SetPropertyEquatable(ref m_mobileDeviceCallProfileId, value); }
		}

		[WPToken.Object(NAME, 3)]
		public CallProfileSource MobileDeviceCallProfileSource
		{
			get { return m_mobileDeviceCallProfileSource; }
			internal set { SetPropertyComparableStruct(ref m_mobileDeviceCallProfileSource, value); }
		}

		#endregion

		#region Public Properties -- Call Forward Addresses

		[WPToken.Object(NAME, 2)]
		public Uri OtherPartyAddress
		{
			get { return m_otherPartyAddress; }
			internal set
			{
				// Reference-typed values here use SetPropertyDirect, while string ids use
				// SetPropertyEquatable and enums use the comparable-struct helper.
				SetPropertyDirect(ref m_otherPartyAddress, value);
			}
		}

		[WPToken.Object(NAME, 2)]
		public DataObjectReference OtherPartyDataObjectReference
		{
			get { return m_otherPartyDOR; }
			internal set
			{
				SetPropertyDirect(ref m_otherPartyDOR, value);
			}
		}

		public Uri CompletaryAddress
		{
			get { return m_completaryAddress; }
			internal set
			{
				SetPropertyDirect(ref m_completaryAddress, value);
			}
		}

		public DataObjectReference CompletaryDataObjectReference
		{
			get { return m_completaryDOR; }
			internal set
			{
				SetPropertyDirect(ref m_completaryDOR, value);
			}
		}

		public Uri ForwardBusy
		{
			get { return m_forwardBusy; }
			internal set
			{
				SetPropertyDirect(ref m_forwardBusy, value);
			}
		}

		public Uri ForwardNoAnswer
		{
			get { return m_forwardNoAnswer; }
			internal set
			{
				SetPropertyDirect(ref m_forwardNoAnswer, value);
			}
		}

		public Uri ForwardUnconditional
		{
			get { return m_forwardUnconditional; }
			internal set
			{
				SetPropertyDirect(ref m_forwardUnconditional, value);
			}
		}
		#endregion

		#region MMonitorBase -- Virtual Members

		public override string ObjectType => NAME;
		#endregion

		#region Miscellaneous Commands

		internal MLineMonitor(LogWriter log, WPContext cx)
			: base(log, cx)
		{
		}

		[WPToken.Object(NAME, 5)]
		public async Task<WPResult> MoveCallAsync(DeviceClass? @class)
		{
			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose($"MoveCallAsync({@class})");

			// WPTarget(this) addresses the request to this monitor.
			var request = new SPMoveCallRequest()
			{
				DeviceClass = @class?.ToString(),
				Target = new WPTarget(this)
			};

			// Only the response's Result is returned; this method does not inspect it further.
			var result = await Context.Connection.SendAsync<SPMoveCallResponse>(this, request).SuppressContextFlow();

			return result.Result;
		}

		/// <summary>
		/// Uses the same request pattern as MoveCallAsync, but with no device class and no WPToken
		/// tag, and it also logs the result at debug level.
		/// </summary>
		public async Task<WPResult> PickCallAsync()
		{
			p_Log.Verbose("PickCallAsync()");

			var request = new SPPickCallRequest()
			{
				Target = new WPTarget(this)
			};

			var result = await Context.Connection.SendAsync<SPPickCallResponse>(this, request).SuppressContextFlow();

			if (p_Log.IsDebugEnabled)
				p_Log.Debug($"PickCallAsync: Result={result.Result}");

			return result.Result;
		}

		#endregion
	}
}
