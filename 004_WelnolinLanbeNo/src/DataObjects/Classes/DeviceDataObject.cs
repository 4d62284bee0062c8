/*
 * Data object of class "device" with no typed properties, built by two internal constructors that
 * pass NAME to the base.
 */
using System.Collections.Generic;

namespace Welnolin.LanbeNo.DataObjects.Classes
{
	public sealed class DeviceDataObject : DataObject
	{
		public const string NAME = "device";

		internal DeviceDataObject( WPContext cx, DataObjectContext _cx ) : base( cx, _cx, NAME ) { }
		internal DeviceDataObject( WPContext cx, DataObjectContext _cx, string id, IReadOnlyList<DataAttribute> attributes ) : base( cx, _cx, NAME, id, attributes ) { }
	}
}
