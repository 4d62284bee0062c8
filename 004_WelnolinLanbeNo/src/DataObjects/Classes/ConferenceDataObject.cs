/*
 * Conference endpoint object that adds only the class name "conference" to EndpointDataObject. One
 * constructor makes a new object and one wraps an existing id and attribute list.
 */
using System.Collections.Generic;
using Welnolin.LanbeNo.WellKnown;

namespace Welnolin.LanbeNo.DataObjects.Classes
{
    public sealed class ConferenceDataObject : EndpointDataObject
    {
        public const string NAME = "conference";

        internal ConferenceDataObject(WPContext cx, DataObjectContext _cx) : base(cx, _cx, NAME)
        {
        }

        internal ConferenceDataObject(WPContext cx, DataObjectContext _cx, string id,
            IReadOnlyList<DataAttribute> attributes) : base(cx, _cx, id, attributes)
        {
        }
    }
}
