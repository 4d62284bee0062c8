/*
 * Keeps a fixed table that links class-name strings such as "activity" to DataObject subclasses
 * and their constructors, and builds objects from that table. The static constructor fills the
 * table once; every public method then does a linear search of it. One Create overload makes a new
 * local object from a class name. The other rebuilds an object from an id and a list of
 * attributes, and falls back to a plain DataObject when the name is not registered. The other
 * helpers translate between class names, CLR types and property-to-attribute names.
 */
namespace Welnolin.LanbeNo.DataObjects
{
	using System;
	using System.Collections.Generic;
	using System.Reflection;

	internal static class DataObjectFactory
	{
		/// <summary>
		/// Holds one registry entry. The default value of this struct, with every field null, is
		/// what the lookup returns when a name is not found.
		/// </summary>
		struct DataObjectType
		{
			/// <summary>
			/// This is null when the subclass has no usable static _AttributeToPropertyMap field.
			/// Keys are returned as attribute names, and values are matched against property names.
			/// </summary>
			public readonly IDictionary<string, string> AttributeToPropertyMap;
			/// <summary>
			/// This may be null, as for "custom-action-type", or may return null, as for
			/// "call-history" and "call-profile". Create passes either case on to its caller
			/// differently.
			/// </summary>
			public readonly Func<WPContext, DataObjectContext, DataObject> CreateLocalFunc;
			public readonly Func<WPContext, DataObjectContext, string, IReadOnlyList<DataAttribute>, DataObject> CreateRemoteFunc;
			public readonly string ClassName;
			public readonly Type ObjectType;

			public DataObjectType(
				string className,
				Type objectType,
				Func<WPContext, DataObjectContext, DataObject> ctor1,
				Func<WPContext, DataObjectContext, string, IReadOnlyList<DataAttribute>, DataObject> ctor2)
			{
				this.ClassName = className;
				this.ObjectType = objectType;
				this.CreateLocalFunc = ctor1;
				this.CreateRemoteFunc = ctor2;

				// Reads the field with GetValue(null), so only a static field on the object type
				// is used. An instance field, a missing field or a value of another type leaves
				// the map null.
				FieldInfo fi;
				Platform.Current.GetTypeInfo(objectType)
					.TryGetField(
						"_AttributeToPropertyMap",
						out fi);
				this.AttributeToPropertyMap = (fi != null ? fi.GetValue(null) : null) as IDictionary<string, string>;
			}
		}

		/// <summary>
		/// The list is filled only by the static constructor, in registration order. Lookups return
		/// the first match, so a duplicate name or type registered later would never be found.
		/// </summary>
		private static readonly List<DataObjectType> ms_Types;

		static DataObjectFactory()
		{
			ms_Types =
				new List<DataObjectType>();

			// Each registration pairs a class name with two factories. The first builds a new
			// local object from the contexts. The second rebuilds an object from an id and its
			// attributes.
			RegisterDataObject<Classes.ActivityButtonDataObject>(
				"activity-button",
				(cx, _cx) => new Classes.ActivityButtonDataObject(cx, _cx),
				(cx, _cx, id, attr) => new Classes.ActivityButtonDataObject(cx, _cx, id, attr));

			RegisterDataObject<Classes.ActivityDataObject>(
				"activity",
				(cx, _cx) => new Classes.ActivityDataObject(cx, _cx),
				(cx, _cx, id, attr) => new Classes.ActivityDataObject(cx, _cx, id, attr));

			RegisterDataObject<Classes.ActivityMasterDataObject>(
				"activity-master",
				(cx, _cx) => new Classes.ActivityMasterDataObject(cx, _cx),
				(cx, _cx, id, attr) => new Classes.ActivityMasterDataObject(cx, _cx, id, attr));

			RegisterDataObject<Classes.ActivityTemplateDataObject>(
				"activity-template",
				(cx, _cx) => new Classes.ActivityTemplateDataObject(cx, _cx),
				(cx, _cx, id, attr) => new Classes.ActivityTemplateDataObject(cx, _cx, id, attr));

			RegisterDataObject<Classes.AttributeDataObject>(
				"attribute",
				(cx, _cx) => new Classes.AttributeDataObject(cx, _cx),
				(cx, _cx, id, attr) => new Classes.AttributeDataObject(cx, _cx, id, attr));

			RegisterDataObject<Classes.AttributeGroupDataObject>(
				"attribute-group",
				(cx, _cx) => new Classes.AttributeGroupDataObject(cx, _cx),
				(cx, _cx, id, attr) => new Classes.AttributeGroupDataObject(cx, _cx, id, attr));

			RegisterDataObject<Classes.BuddyDataObject>(
				"buddy",
				(cx, _cx) => new Classes.BuddyDataObject(cx, _cx),
				(cx, _cx, id, attr) => new Classes.BuddyDataObject(cx, _cx, id, attr));

			RegisterDataObject<Classes.ButtonDataObject>(
				"button",
				(cx, _cx) => new Classes.ButtonDataObject(cx, _cx),
				(cx, _cx, id, attr) => new Classes.ButtonDataObject(cx, _cx, id, attr));

			// This local factory returns null. Create(cx, _cx, "call-history") therefore gives
			// null back instead of throwing.
			RegisterDataObject<Classes.CallHistoryDataObject>(
				"call-history",
				(cx, _cx) => null,
				(cx, _cx, id, attr) => new Classes.CallHistoryDataObject(cx, _cx, id, attr));

			RegisterDataObject<Classes.CallProfileDataObject>(
				"call-profile",
				(cx, _cx) => null,
				(cx, _cx, id, attr) => new Classes.CallProfileDataObject(cx, _cx, id, attr));

			RegisterDataObject<Classes.ConferenceDataObject>(
				"conference",
				(cx, _cx) => new Classes.ConferenceDataObject(cx, _cx),
				(cx, _cx, id, attr) => new Classes.ConferenceDataObject(cx, _cx, id, attr));

			RegisterDataObject<Classes.ConfigDataObject>(
				"config",
				(cx, _cx) => new Classes.ConfigDataObject(cx, _cx),
				(cx, _cx, id, attr) => new Classes.ConfigDataObject(cx, _cx, id, attr));

			RegisterDataObject<Classes.ContactDataObject>(
				"contact",
				(cx, _cx) => new Classes.ContactDataObject(cx, _cx),
				(cx, _cx, id, attr) => new Classes.ContactDataObject(cx, _cx, id, attr));

			RegisterDataObject<Classes.CustomActionDataObject>(
				"custom-action",
				(cx, _cx) => new Classes.CustomActionDataObject(cx, _cx),
				(cx, _cx, id, attr) => new Classes.CustomActionDataObject(cx, _cx, id, attr));

			// With no local factory, creating a new "custom-action-type" through the short Create
			// overload throws NotSupportedException.
			RegisterDataObject<Classes.CustomActionTypeDataObject>(
				"custom-action-type",
				null,
				(cx, _cx, id, attr) => new Classes.CustomActionTypeDataObject(cx, _cx, id, attr));

			RegisterDataObject<Classes.DeviceDataObject>(
				"device",
				(cx, _cx) => new Classes.DeviceDataObject(cx, _cx),
				(cx, _cx, id, attr) => new Classes.DeviceDataObject(cx, _cx, id, attr));

			RegisterDataObject<Classes.EndpointDataObject>(
				"endpoint",
				(cx, _cx) => new Classes.EndpointDataObject(cx, _cx),
				(cx, _cx, id, attr) => new Classes.EndpointDataObject(cx, _cx, id, attr));

			RegisterDataObject<Classes.MessageDataObject>(
				"message",
				(cx, _cx) => new Classes.MessageDataObject(cx, _cx),
				(cx, _cx, id, attr) => new Classes.MessageDataObject(cx, _cx, id, attr));

			RegisterDataObject<Classes.RecordingDataObject>(
				"recording",
				(cx, _cx) => new Classes.RecordingDataObject(cx, _cx),
				(cx, _cx, id, attr) => new Classes.RecordingDataObject(cx, _cx, id, attr));

			RegisterDataObject<Classes.SchemaDataObject>(
				"schema",
				(cx, _cx) => new Classes.SchemaDataObject(cx, _cx),
				(cx, _cx, id, attr) => new Classes.SchemaDataObject(cx, _cx, id, attr));

			RegisterDataObject<Classes.ShortcodeDataObject>(
				"shortcode",
				(cx, _cx) => new Classes.ShortcodeDataObject(cx, _cx),
				(cx, _cx, id, attr) => new Classes.ShortcodeDataObject(cx, _cx, id, attr));

			RegisterDataObject<Classes.TelephonyGroupDataObject>(
				"telephony-group",
				(cx, _cx) => new Classes.TelephonyGroupDataObject(cx, _cx),
				(cx, _cx, id, attr) => new Classes.TelephonyGroupDataObject(cx, _cx, id, attr));

			RegisterDataObject<Classes.TelephonyGroupModeDataObject>(
				"telephony-group-mode",
				(cx, _cx) => new Classes.TelephonyGroupModeDataObject(cx, _cx),
				(cx, _cx, id, attr) => new Classes.TelephonyGroupModeDataObject(cx, _cx, id, attr));

			RegisterDataObject<Classes.TelephonyRouteDataObject>(
				"telephony-route",
				(cx, _cx) => new Classes.TelephonyRouteDataObject(cx, _cx),
				(cx, _cx, id, attr) => new Classes.TelephonyRouteDataObject(cx, _cx, id, attr));

			RegisterDataObject<Classes.UserDataObject>(
				"user",
				(cx, _cx) => new Classes.UserDataObject(cx, _cx),
				(cx, _cx, id, attr) => new Classes.UserDataObject(cx, _cx, id, attr));
		}

		/// <summary>
		/// Builds a new object that has no id. An unregistered class resolves to the default entry,
		/// whose CreateLocalFunc is null, so it ends in the NotSupportedException below. _cx is not
		/// checked and is passed through as given.
		/// </summary>
		public static DataObject Create(
			WPContext cx,
			DataObjectContext _cx,
			string @class)
		{
			Constraints.NotNull(cx, "cx");
			Constraints.NotNullOrEmpty(@class, "class");

			var type = GetFromClassName(@class);

			if (type.CreateLocalFunc != null)
			{
				return type.CreateLocalFunc(cx, _cx);
			}

			throw new NotSupportedException("class: " + @class);
		}

		/// <summary>
		/// Rebuilds an object from an id and attributes. Unlike the local overload, this never
		/// throws for an unknown class name.
		/// </summary>
		public static DataObject Create(
			WPContext cx,
			DataObjectContext _cx,
			string @class,
			string id,
			IReadOnlyList<DataAttribute> attributes)
		{
			Constraints.NotNull(cx, "cx");
			Constraints.NotNullOrEmpty(@class, "class");
			Constraints.NotNullOrEmpty(id, "id");
			Constraints.NotNull(attributes, "attributes");

			var type = GetFromClassName(@class);

			if (type.CreateRemoteFunc != null)
			{
				return type.CreateRemoteFunc(cx, _cx, id, attributes);
			}

			// Reached for class names with no registry entry. For example, "widget" gives the
			// default entry, so a generic DataObject carrying "widget" as its class is built.
			return new DataObject(cx, _cx, @class, id, attributes);
		}

		public static string GetAttributeNameFromPropertyName(
			string @class,
			string propertyName)
		{
			Constraints.NotNullOrEmpty(propertyName, "propertyName");

			for (int i = 0, n = ms_Types.Count; i < n; i++)
			{
				if (ms_Types[i].ClassName == @class)
				{
					var map = ms_Types[i].AttributeToPropertyMap;

					if (map == null)
					{
						// A class without a map stops the search, since no later entry can have
						// the same name.
						break;
					}

					foreach (var pair in map)
					{
						if (pair.Value == propertyName)
						{
							return pair.Key;
						}
					}

					break;
				}
			}

			return null; // Not registered.
		}

		/// <summary>
		/// Matches the type exactly, so a subclass of a registered type, or DataObject itself,
		/// returns null.
		/// </summary>
		public static string GetClassNameFromType<T>()
			where T : DataObject
		{
			for (int i = 0, n = ms_Types.Count; i < n; i++)
			{
				if (ms_Types[i].ObjectType == typeof(T))
				{
					return ms_Types[i].ClassName;
				}
			}

			return null; // Not registered.
		}

		/// <summary>
		/// An unregistered name returns null, because the default entry's ObjectType is null.
		/// </summary>
		public static Type GetTypeFromClassName(string @class)
		{
			Constraints.NotNullOrEmpty(@class, "class");

			return GetFromClassName(@class).ObjectType;
		}

		/// <summary>
		/// Callers tell a miss apart by checking the entry's null fields, not by catching an
		/// exception.
		/// </summary>
		private static DataObjectType GetFromClassName(string @class)
		{
			for (int i = 0, n = ms_Types.Count; i < n; i++)
			{
				if (ms_Types[i].ClassName == @class)
				{
					return ms_Types[i];
				}
			}

			return default(DataObjectType);
		}

		/// <summary>
		/// Appends the entry without checking for duplicates. The map lookup by reflection runs
		/// here, once per type, during static initialisation.
		/// </summary>
		private static void RegisterDataObject<T>(
			string name,
			Func<WPContext, DataObjectContext, DataObject> ctor1,
			Func<WPContext, DataObjectContext, string, IReadOnlyList<DataAttribute>, DataObject> ctor2)
			where T : DataObject
		{
			ms_Types
				.Add(new DataObjectType(
					name,
					typeof(T),
					ctor1,
					ctor2));
		}
	}
}
