/*
 * Data object of class "attribute-group" with no typed properties; both internal constructors pass
 * NAME to the base, one with and one without an id and attribute list.
 */
using System.Collections.Generic;

namespace Welnolin.LanbeNo.DataObjects.Classes
{
	public sealed class AttributeGroupDataObject : DataObject
	{
		public const string NAME = "attribute-group";

		internal AttributeGroupDataObject( WPContext cx, DataObjectContext _cx ) : base( cx, _cx, NAME ) { }
		internal AttributeGroupDataObject( WPContext cx, DataObjectContext _cx, string id, IReadOnlyList<DataAttribute> attributes ) : base( cx, _cx, NAME, id, attributes ) { }
	}
}
