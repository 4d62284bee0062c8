using System;
using System.Collections.Generic;

using Welnolin.LanbeNo.Presence;

namespace Welnolin.LanbeNo.DataObjects.Classes {
	#region ActivityTemplateDataObject

	/// <summary>
	/// Represents an user activity set.
	/// </summary>
	public sealed class ActivityTemplateDataObject : DataObject {

		#region Public constants

		public const string NAME = "activity-template";

		#endregion
		#region Private fields (too big to be fields)

		/// <summary>
		/// Keys are attribute names, values are property names. "legacyPabxCode" is not listed, so
		/// PABXCode has no entry here.
		/// </summary>
		internal static readonly IReadOnlyDictionary<string, string> _AttributeToPropertyMap =
			new Dictionary<string, string> {
				{ "allowFromDate", "AllowFromDate" },
				{ "allowFromTime", "AllowFromTime" },
				{ "allowRedirectNumber", "AllowRedirectNumber" },
				{ "allowToDate", "AllowToDate" },
				{ "allowToTime", "AllowToTime" },
				{ "allowNextWorkday", "AllowNextWorkday" },
				{ "allowStatus", "AllowStatus" },
				{ "allowUntilFurtherNotice", "AllowUntilFurtherNotice" },
				{ "defaultNextWorkday", "DefaultNextWorkday" },
				{ "defaultRelativeTime", "DefaultRelativeTime" },
				{ "defaultUntilFurtherNotice", "DefaultUntilFurtherNotice" },
				{ "status", "Status" },
				{ "callProfile", "CallProfile" },
				{ "deviceForwarding", "DeviceForwardingClass" },
			}
		;

		#endregion
		#region Public properties (too big to be properties)

		/// <summary>
		/// Specifies whether users may specify a date for the start of the activity.
		/// </summary>
		/// <value>The default value is <c>false</c>.</value>
		public bool AllowFromDate {
			get {
				return this.GetBooleanSafe("allowFromDate");
			}
			set {
				this.SetBoolean("allowFromDate", value);
			}
		}

		/// <summary>
		/// Specifies whether users may specify a time for the start of the activity.
		/// </summary>
		/// <value>The default value is <c>false</c>.</value>
		public bool AllowFromTime {
			get {
				return this.GetBooleanSafe("allowFromTime");
			}
			set {
				this.SetBoolean("allowFromTime", value);
			}
		}

		/// <summary>
		/// Specifies whether users may specify a redirect number for the activity.
		/// </summary>
		/// <value>The default value is <c>false</c>.</value>
		public bool AllowRedirectNumber {
			get {
				return this.GetBooleanSafe("allowRedirectNumber");
			}
			set {
				this.SetBoolean("allowRedirectNumber", value);
			}
		}

		/// <summary>
		/// Specifies whether users may specify a date for the end of the activity.
		/// </summary>
		/// <value>The default value is <c>false</c>.</value>
		public bool AllowToDate {
			get {
				return this.GetBooleanSafe("allowToDate");
			}
			set {
				this.SetBoolean("allowToDate", value);
			}
		}

		/// <summary>
		/// Specifies whether users may specify a time for the end of the activity.
		/// </summary>
		/// <value>The default value is <c>false</c>.</value>
		public bool AllowToTime {
			get {
				return this.GetBooleanSafe("allowToTime");
			}
			set {
				this.SetBoolean("allowToTime", value);
			}
		}

		/// <summary>
		/// Specifies whether users may specify that calls should be directed to next work day, provided the activity goes into the night.
		/// </summary>
		/// <value>The default value is <c>false</c>.</value>
		public bool AllowNextWorkday {
			get {
				return this.GetBooleanSafe("allowNextWorkday");
			}
			set {
				this.SetBoolean("allowNextWorkday", value);
			}
		}

		/// <summary>
		/// Gets a list of presence statuses to show in activity definition.
		/// </summary>
		/// <remarks>
		/// <para>
		/// Empty and single-entry lists are both treated as <see cref="Empty{PresenceStatus}.ReadOnlyList">empty metarializations</see>.
		/// </para>
		/// </remarks>
		public IReadOnlyList<PresenceStatus> AllowStatus {
			get {
				DataAttribute attr;
				// Only an array attribute is considered; a scalar "allowStatus" reads as the empty
				// list.
				if (TryGetAttribute("allowStatus", out attr) && attr.IsArray) {
					int entries = attr.Count;
					// Fewer than two entries means there is nothing to choose between, so the
					// result is empty.
					if (entries > 1) {
						List<PresenceStatus> list = null;
						for (int i = 0; i < entries; ++i) {
							PresenceStatus status;
							// Entries that do not parse as a PresenceStatus are skipped.
							// Enum.TryParse is case-sensitive here and also accepts numeric text.
							if (Enum.TryParse(attr.GetString(i), out status)) {
								(list ?? (list = new List<PresenceStatus>(entries))).Add(status);
							}
						}

						// The count is checked again after parsing. Example: ["Busy", "Bogus"]
						// leaves one valid status and reads back empty, while ["Busy", "Away"]
						// yields two.
						if (list != null && list.Count > 1) {
							return list;
						}
					}
				}
				return Empty<PresenceStatus>.ReadOnlyList;
			}
			set {
				// Null and empty input both remove the attribute. A one-element list is still
				// stored but reads back empty.
				if (value == null || value.Count == 0) {
					RemoveAttribute("allowStatus");
					return;
				}

				string[] list = new string[value.Count];
				for (int i = 0, c = list.Length; i < c; ++i) {
					// Statuses are stored by enum name, matching the Enum.TryParse in the getter.
					list[i] = value[i].ToString();
				}

				SetAttributeString("allowStatus", list, DataAttributeType.String);
			}
		}

		/// <summary>
		/// Specifies whether an activity may take an infinite amount of time, waiting for one or more events to occur.
		/// </summary>
		public bool AllowUntilFurtherNotice {
			get {
				return this.GetBooleanSafe("allowUntilFurtherNotice");
			}
			set {
				this.SetBoolean("allowUntilFurtherNotice", value);
			}
		}

		/// <summary>
		/// Gets the <see cref="ActivityTemplateDataObject"/> to attribute name map.
		/// </summary>
		protected override IReadOnlyDictionary<string, string> AttributeToPropertyMap {
			get {
				return _AttributeToPropertyMap;
			}
		}

		/// <summary>
		/// Returns the call profile.
		/// </summary>
		[WPToken.DataObject(NAME, 3)]
		public DataObjectReference CallProfile {
			get {
				return this.GetDataObjectReferenceSafe("callProfile");
			}
		}

		/// <summary>
		/// Gets or sets the default value of <see cref="ActivityDataObject.ToNextWorkDay"/>.
		/// </summary>
		/// <value>The default value is <c>false</c>.</value>
		public bool DefaultNextWorkday {
			get {
				return this.GetBooleanSafe("defaultNextWorkday");
			}
			set {
				this.SetBoolean("defaultNextWorkday", value);
			}
		}

		/// <summary>
		/// Gets or sets the relative time the activity should start at.
		/// </summary>
		/// <value>The default value is <see cref="TimeSpan.Zero"/>.</value>
		public TimeSpan DefaultRelativeTime {
			get {
				return this.GetTimeSpanSafe("defaultRelativeTime");
			}
			set {
				this.SetTimeSpan("defaultRelativeTime", value);
			}
		}

		/// <summary>
		/// Gets or sets the default value of <see cref="AllowUntilFurtherNotice"/>.
		/// </summary>
		/// <value>The default value is <c>false</c>.</value>
		public bool DefaultUntilFurtherNotice {
			get {
				return this.GetBooleanSafe("defaultUntilFurtherNotice");
			}
			set {
				this.SetBoolean("defaultUntilFurtherNotice", value);
			}
		}

		/// <summary>
		/// Returns the device forwarding class.
		/// </summary>
		[WPToken.DataObject(NAME, 2)]
		public DeviceClassForwardingKind DeviceForwardingClass {
			get {
				return this.GetEnumSafe<DeviceClassForwardingKind>(
					"deviceForwarding",
					DeviceClassForwardingKind.All,
					DeviceClassForwardingKind.URI
				);
			}
		}

		/// <summary>
		/// Returns the device URI.
		/// </summary>
		[WPToken.DataObject(NAME, 2)]
		public Uri DeviceForwardingUri {
			get {
				return this.GetUriSafe("deviceForwarding");
			}
		}

		/// <summary>
		/// Gets or sets the PABX number.
		/// </summary>
		/// <value>The default value is <c>0</c>.</value>
		public int PABXCode {
			get {
				// A missing or unreadable value reads as 0.
				return this.GetInt32Safe("legacyPabxCode", 0);
			}
			set {
				this.SetInt32("legacyPabxCode", value);
			}
		}

		/// <summary>
		/// Gets or sets the presence status.
		/// </summary>
		/// <value>The default value is <see cref="PresenceStatus.Busy"/>.</value>
		public PresenceStatus Status {
			get {
				// Falls back to Busy when absent, unlike ActivityDataObject.Status, which falls
				// back to Offline.
				return this.GetEnumSafe("status", PresenceStatus.Busy, PresenceStatus.Offline);
			}
			set {
				this.SetEnum("status", value);
			}
		}
		#endregion
		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="ActivityTemplateDataObject"/>.
		/// </summary>
		internal ActivityTemplateDataObject(WPContext cx, DataObjectContext _cx)
			: base(cx, _cx, NAME)
		{}

		/// <summary>
		/// Initializes a new instance of the <see cref="ActivityTemplateDataObject"/>.
		/// </summary>
		internal ActivityTemplateDataObject(WPContext cx, DataObjectContext _cx, string id, IReadOnlyList<DataAttribute> attributes)
			: base(cx, _cx, NAME, id, attributes)
		{}

		#endregion

	}
	#endregion
}
