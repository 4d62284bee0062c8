/*
 * Config entry whose key is the object id and whose level and value are stored attributes;
 * attribute changes to "level" and "value" are turned into property-change notifications.
 */
using System.Collections.Generic;

namespace Welnolin.LanbeNo.DataObjects.Classes
{
	public sealed class ConfigDataObject : DataObject
	{
		public const string NAME = "config";

		/// <summary>
		/// Both fallback values are System, so any unreadable or absent level reads as System.
		/// </summary>
		public ConfigLevel Level { get { return this.GetEnumSafe<ConfigLevel>( "level", ConfigLevel.System, ConfigLevel.System ); } }
		public string Key { get { return ObjectId; } set { ObjectId = value; } }
		public string Value { get { return GetStringSafe( "value" ); } set { this.SetString( "value", value ); } }

		internal ConfigDataObject( WPContext cx, DataObjectContext _cx ) : base( cx, _cx, NAME ) { }
		internal ConfigDataObject( WPContext cx, DataObjectContext _cx, string id, IReadOnlyList<DataAttribute> attributes ) : base( cx, _cx, NAME, id, attributes ) { }

		/// <summary>
		/// Unlike the other overrides here, unmatched names are not passed to
		/// base.OnAttributeChanged.
		/// </summary>
		protected override void OnAttributeChanged( string name )
		{
			if( name == "level" )
				InvokePropertyChanged( "Level" );
			else if( name == "value" )
				InvokePropertyChanged( "Value" );
		}
	}
}
