/*
 * Read-only view of a shortcode: its code, description, two default inputs, a minimum input count
 * and which bearers may use it, decoded from the bit mask in "allowedBearers".
 */
using System.Collections.Generic;

namespace Welnolin.LanbeNo.DataObjects.Classes
{
	public sealed class ShortcodeDataObject : DataObject
	{
		public const string NAME = "shortcode";

		public string Code { get { return GetStringSafe( "code" ); } }
		public string DefaultInput1 { get { return GetStringSafe( "defaultInput1" ); } }
		public string DefaultInput2 { get { return GetStringSafe( "defaultInput2" ); } }
		public string Description { get { return GetStringSafe( "description" ); } }
		/// <summary>
		/// Bit 0x001 enables calling and bit 0x002 enables DTMF; for example "allowedBearers" = 3
		/// sets both, and 2 sets only IsDTMFAble.
		/// </summary>
		public bool IsCallable { get { return ( ( this.GetInt32Safe( "allowedBearers" ) & 0x001 ) == 0x001 ); } }
		public bool IsDTMFAble { get { return ( ( this.GetInt32Safe( "allowedBearers" ) & 0x002 ) == 0x002 ); } }
		public int MinimumInputCount { get { return this.GetInt32Safe( "minInputCount" ); } }

		internal ShortcodeDataObject( WPContext cx, DataObjectContext _cx ) : base( cx, _cx, NAME ) { }
		internal ShortcodeDataObject( WPContext cx, DataObjectContext _cx, string id, IReadOnlyList<DataAttribute> attributes ) : base( cx, _cx, NAME, id, attributes ) { }
	}
}
