/*
 * Telephony group mode: presence, ring mode, queue limits and an overflow address read from stored
 * attributes, with absent queue and overflow attributes reported as null. IsRelated tests whether
 * a group membership's address appears in the mode's "groups" list, and attribute changes are
 * mapped to property-change notifications.
 */
using System;
using System.Collections.Generic;
using Welnolin.LanbeNo.Presence;
using Welnolin.LanbeNo.Telephony;

namespace Welnolin.LanbeNo.DataObjects.Classes
{
	public sealed class TelephonyGroupModeDataObject : DataObject
	{
		public const string NAME = "telephony-group-mode";

		public PresenceStatus Availability { get { return this.GetEnumSafe<PresenceStatus>( "presence", PresenceStatus.Offline, PresenceStatus.Offline ); } }
		/// <summary>
		/// Private cast of the "groups" attribute to a string list, used only by IsRelated.
		/// </summary>
		IReadOnlyList<string> GroupMemberships { get { return (IReadOnlyList<string>)this.GetAttribute( "groups" ); } }
		public object Groups { get { return null; } }
		/// <summary>
		/// The HasAttribute check makes an absent attribute read as null instead of the safe
		/// getter's value.
		/// </summary>
		public int? MaxQueueSize { get { return this.HasAttribute( "maxQueueSize" ) ? this.GetInt32Safe( "maxQueueSize" ) : (int?)null; } }
		/// <summary>
		/// Stored as whole seconds, so 90 reads back as 1 minute 30 seconds.
		/// </summary>
		public TimeSpan? MaxQueueTime { get { return this.HasAttribute( "maxQueueTime" ) ? (TimeSpan?)TimeSpan.FromSeconds( this.GetInt32Safe( "maxQueueTime" ) ) : (TimeSpan?)null; } }
		public Uri Overflow { get { return this.HasAttribute( "overflowAddress" ) ? this.GetUriSafe( "overflowAddress" ) : null; } }
		public GroupRingMode RingMode { get { return this.GetEnumSafe<GroupRingMode>( "ringMode", GroupRingMode.Unknown, GroupRingMode.Unknown ); } }

		internal TelephonyGroupModeDataObject( WPContext cx, DataObjectContext _cx ) : base( cx, _cx, NAME ) { }
		internal TelephonyGroupModeDataObject( WPContext cx, DataObjectContext _cx, string id, IReadOnlyList<DataAttribute> attributes ) : base( cx, _cx, NAME, id, attributes ) { }

		/// <summary>
		/// Compares the membership address against each entry of "groups", ignoring case; a missing
		/// attribute, a null list or no match gives false.
		/// </summary>
		public bool IsRelated( TGroupMembership gm )
		{
			// A null membership is rejected before any attribute is read.
			Constraints.NotNull( gm, nameof( gm ) );

			if( !this.HasAttribute( "groups" ) )
				return false;

			var a = gm.Address;

			IReadOnlyList<string> ls = GroupMemberships;
			
			if( ls == null )
				return false;

			for( int i = 0, ii = ls.Count; i < ii; ++i )
				if( a.Equals( ls[i], StringComparison.OrdinalIgnoreCase ) )
					return true;

			return false;
		}

		protected override void OnAttributeChanged( string name )
		{
			switch( name )
			{
				case "groups": InvokePropertyChanged( "Groups" ); break;
				case "presence": InvokePropertyChanged( "Availability" ); break;
				case "ringMode": InvokePropertyChanged( "RingMode" ); break;
				case "maxQueueTime": InvokePropertyChanged( "MaxQueueTime" ); break;
				case "maxQueueSize": InvokePropertyChanged( "MaxQueueSize" ); break;
				case "overflowAddress": InvokePropertyChanged( "Overflow" ); break;
				default: base.OnAttributeChanged( name ); break;
			}
		}
	}
}
