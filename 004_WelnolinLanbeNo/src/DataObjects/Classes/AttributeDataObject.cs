/*
 * Typed read-only view of an "attribute" data object. Each property reads one stored attribute
 * through the base class's safe getters; enum properties pass two fallback values, and
 * IsSearchable inverts the stored "nonSearchable" flag. The static map links stored attribute
 * names to property names and reaches the base class only through the AttributeToPropertyMap
 * override.
 */
using System;
using System.Collections.Generic;

namespace Welnolin.LanbeNo.DataObjects.Classes
{
	public sealed class AttributeDataObject : DataObject
	{
		public const string NAME = "attribute";

		/// <summary>
		/// Keys are stored attribute names and values are property names. "nonSearchable" maps to
		/// IsSearchable even though that property returns the negated value. "attributeType" and
		/// "gwDeviceClass" have no entry.
		/// </summary>
		internal static readonly Dictionary<string, string> _AttributeToPropertyMap
			= new Dictionary<string, string>()
			{
				{ "attributeGroup", "AttributeGroup" },
				{ "attributeName",  "AttributeName" },
				{ "displayPrio",    "DisplayPriority" },
				{ "isHidden",       "IsHidden" },
				{ "hint",           "IsHint" },
				{ "nonSearchable",  "IsSearchable" },
				{ "isStatic",       "IsStatic" },
				{ "category",		"Category" }
			};

		public DataObjectReference AttributeGroup => this.GetDataObjectReferenceSafe( "attributeGroup" );

		public string AttributeName => GetStringSafe( "attributeName" );

		protected override IReadOnlyDictionary<string, string> AttributeToPropertyMap => _AttributeToPropertyMap;

		public DataAttributeType AttributeType => this.GetEnumSafe( "attributeType", DataAttributeType.String, DataAttributeType.Unknown );

		public AttributeCategory Category => this.GetEnumSafe( "category", AttributeCategory.Unspecific, AttributeCategory.Unknown );

		public int DisplayPriority => this.GetInt32Safe( "displayPrio" );

		public GatewayDeviceClass GatewayDeviceClass => this.GetEnumSafe( "gwDeviceClass", Welnolin.LanbeNo.DataObjects.Classes.GatewayDeviceClass.None, Welnolin.LanbeNo.DataObjects.Classes.GatewayDeviceClass.Unknown );

		public bool IsHidden => this.GetBooleanSafe( "isHidden" );

		public bool IsHint => this.GetBooleanSafe( "hint" );

		/// <summary>
		/// Inverted flag: an object whose "nonSearchable" attribute reads true reports false here.
		/// </summary>
		public bool IsSearchable => !this.GetBooleanSafe( "nonSearchable" );

		public bool IsStatic => this.GetBooleanSafe( "isStatic" );		

		internal AttributeDataObject( WPContext cx, DataObjectContext _cx ) : base( cx, _cx, NAME ) { }
		internal AttributeDataObject( WPContext cx, DataObjectContext _cx, string id, IReadOnlyList<DataAttribute> attributes ) : base( cx, _cx, NAME, id, attributes ) { }
	}
}
