/*
 * Recording form of a message data object that adds an expiry date; its change notification is
 * raised here, and all other attribute names are forwarded to the message base class.
 */
using System;
using System.Collections.Generic;

namespace Welnolin.LanbeNo.DataObjects.Classes
{
	public sealed class RecordingDataObject : MessageDataObject
	{
		public const string NAME = "recording";

		/// <summary>
		/// When GetDateTimeUtcSafe yields null, DateTime.MinValue is returned instead of a nullable
		/// value.
		/// </summary>
		public DateTime DateExpiresUtc { get { return this.GetDateTimeUtcSafe( "dateExpiresUtc" ) ?? DateTime.MinValue; } }

		internal RecordingDataObject( WPContext cx, DataObjectContext _cx ) : base( cx, _cx, NAME ) { }
		internal RecordingDataObject( WPContext cx, DataObjectContext _cx, string id, IReadOnlyList<DataAttribute> attributes ) : base( cx, _cx, NAME, id, attributes ) { }

		protected override void OnAttributeChanged( string name )
		{
			if( name == "dateExpiresUtc" )
				InvokePropertyChanged( "DateExpiresUtc" );
			else
				base.OnAttributeChanged( name );
		}
	}
}
