/*
 * Read-only typed view of a "call-profile" data object. Address, call URI and kind are read from
 * their attributes, and the map links each of those attributes to its property.
 */
using System;
using System.Collections.Generic;

using Welnolin.LanbeNo.WellKnown;

namespace Welnolin.LanbeNo.DataObjects.Classes
{
    public sealed class CallProfileDataObject : DataObject
    {
        public const string NAME = "call-profile";

        protected override IReadOnlyDictionary<string, string> AttributeToPropertyMap => ms_AttributeToPropertyMap;

        public string Address => GetStringSafe(DataAttributes.CallProfile.Address);

        public Uri CallUri => this.GetUriSafe(DataAttributes.CallProfile.CallUri);

        /// <summary>
        /// Tests only that the attribute exists, unlike Address, which reads its value.
        /// </summary>
        public bool HaveAddress => HasAttribute(DataAttributes.CallProfile.Address);

        public CallProfileKind Kind => this.GetEnumSafe(DataAttributes.CallProfile.Kind, CallProfileKind.Unspecific,
            CallProfileKind.Unspecific);

        /// <summary>
        /// This is the only constructor, so instances are always built from an existing id and
        /// attribute list.
        /// </summary>
        internal CallProfileDataObject(WPContext cx, DataObjectContext _cx, string id,
            IReadOnlyList<DataAttribute> attributes) : base(cx, _cx, NAME, id, attributes)
        {
        }

        private static readonly IReadOnlyDictionary<string, string> ms_AttributeToPropertyMap =
            new Dictionary<string, string>
            {
                { DataAttributes.CallProfile.Address, nameof(Address) },
                { DataAttributes.CallProfile.CallUri, nameof(CallUri) },
                { DataAttributes.CallProfile.Kind, nameof(Kind) }
        };
    }
}
