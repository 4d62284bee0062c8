/*
 * Endpoint data object exposing the "ipPhone" extension and a profile picture URI. The class is
 * not sealed: the protected constructors take a class name, so subclasses such as the telephony
 * group reuse these properties under their own class name.
 */
using System;
using System.Collections.Generic;

namespace Welnolin.LanbeNo.DataObjects.Classes
{
	public class EndpointDataObject : DataObject
	{
		public const string NAME = "endpoint";

		public string Extension { get { return GetStringSafe( "ipPhone" ); } }
		public bool HaveExtension { get { return !string.IsNullOrEmpty( Extension ); } }
		public Uri ProfilePictureUri { get { return this.GetUriSafe( "profilePicture" ); } }

		protected EndpointDataObject( WPContext cx, DataObjectContext _cx, string @class ) : base( cx, _cx, @class ) { }
		protected EndpointDataObject( WPContext cx, DataObjectContext _cx, string @class, string id, IReadOnlyList<DataAttribute> attributes ) : base( cx, _cx, @class, id, attributes ) { }

		internal EndpointDataObject( WPContext cx, DataObjectContext _cx ) : base( cx, _cx, NAME ) { }
		internal EndpointDataObject( WPContext cx, DataObjectContext _cx, string id, IReadOnlyList<DataAttribute> attributes ) : base( cx, _cx, NAME, id, attributes ) { }

		/// <summary>
		/// A change to "ipPhone" raises both Extension and HaveExtension, because HaveExtension is
		/// derived from it; every other name goes to the base handler.
		/// </summary>
		protected override void OnAttributeChanged( string name )
		{
			if( name == "ipPhone" )
				InvokePropertyChanged( "Extension", "HaveExtension" );
			else if( name == "profilePicture" )
				InvokePropertyChanged( "ProfilePictureUri" );
			else
				base.OnAttributeChanged( name );
		}
	}
}
