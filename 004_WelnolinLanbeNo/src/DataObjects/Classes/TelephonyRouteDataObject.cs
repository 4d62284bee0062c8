/*
 * Telephony route with an active flag and an activation function; ActivateAsync invokes
 * "fnActivate" and CanActivate reports whether that function attribute exists.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Welnolin.LanbeNo.DataObjects.Classes
{
	public sealed class TelephonyRouteDataObject : DataObject
	{
		public const string NAME = "telephony-route";

		public bool Active { get { return this.GetBooleanSafe( "active" ); } }
		public bool CanActivate { get { return HasAttribute( "fnActivate", DataAttributeType.Function ); } }

		internal TelephonyRouteDataObject( WPContext cx, DataObjectContext _cx ) : base( cx, _cx, NAME ) { }
		internal TelephonyRouteDataObject( WPContext cx, DataObjectContext _cx, string id, IReadOnlyList<DataAttribute> attributes ) : base( cx, _cx, NAME, id, attributes ) { }

		public Task<WPResult> ActivateAsync() 
		{ 
			// The continuation unwraps the invocation reply into its WPResult; it reads t.Result,
			// so a faulted invocation rethrows inside the continuation.
			return InvokeAttributeAsync( "fnActivate" ).ContinueWith( t => t.Result.Result ); 
		}

		/// <summary>
		/// Only "active" and "fnActivate" raise notifications; other names are not passed to the
		/// base handler.
		/// </summary>
		protected override void OnAttributeChanged( string name )
		{
			if( name == "active" )
				InvokePropertyChanged( "Active" );
			else if( name == "fnActivate" )
				InvokePropertyChanged( "CanActivate" );
		}
	}
}
