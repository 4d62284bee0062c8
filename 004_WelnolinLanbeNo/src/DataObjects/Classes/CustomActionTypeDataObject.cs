/*
 * Bare "custom-action-type" object with no typed properties. CustomActionDataObject refers to it
 * by id, and it can only be built from an existing id and attribute list.
 */
using System.Collections.Generic;

using Welnolin.LanbeNo.WellKnown;

namespace Welnolin.LanbeNo.DataObjects.Classes
{
    public sealed class CustomActionTypeDataObject : DataObject
    {
        public const string NAME = "custom-action-type";

        internal CustomActionTypeDataObject(WPContext cx, DataObjectContext _cx, string id,
            IReadOnlyList<DataAttribute> attributes) : base(cx, _cx, NAME, id, attributes)
        {
        }
    }
}
