using System;
using System.Collections.Generic;

using Welnolin.LanbeNo.Presence;

// ReSharper disable once CheckNamespace
namespace Welnolin.LanbeNo.DataObjects.Classes {
	#region ActivityDataObject

	/// <summary>
	/// Represents a user activity.
	/// </summary>
	public sealed class ActivityDataObject : DataObject {

		#region Public constants

		public const string NAME = "activity";

		#endregion
		#region Private fields (too big to be fields)

		/// <summary>
		/// Keys are the attribute names the accessors below read and write; values are the property
		/// names. Some keys differ from their property, e.g. "nextWorkDay" maps to ToNextWorkDay
		/// and "deviceForwarding" to DeviceForwardingClass.
		/// </summary>
		internal static readonly Dictionary<string, string> _AttributeToPropertyMap =
			new Dictionary<string, string> {
				{ "activityTemplate", "ActivityTemplate" },
				{ "fromDateTimeUtc", "FromDateTimeUtc" },
				{ "isActive", "IsActive" },
				{ "nextWorkDay", "ToNextWorkDay" },
				{ "redirectNumber", "RedirectNumber" },
				{ "status", "Status" },
				{ "subject", "Subject" },
				{ "toDateTimeUtc", "ToDateTimeUtc" },
				{ "master", "MasterActivity" },
				{ "deviceForwarding", "DeviceForwardingClass" },
				{ "callProfile", "CallProfile" },
				{ "title", "Title" },
			}
		;
		/// <summary>
		/// Attributes a new activity starts from. Only nextWorkDay ("False") and status ("Busy")
		/// carry default text here; the others start without a value.
		/// </summary>
		private static readonly List<DataAttribute> ms_Template = new List<DataAttribute>() {
			new DataAttribute("activityTemplate", DataAttributeType.DataObjectReference),
			new DataAttribute("fromDateTimeUtc", DataAttributeType.DateTimeUtc),
			new DataAttribute("nextWorkDay", "False", DataAttributeType.Boolean),
			new DataAttribute("redirectNumber", DataAttributeType.PhoneNumber),
			new DataAttribute("status", "Busy", DataAttributeType.String),
			new DataAttribute("subject", DataAttributeType.String),
			new DataAttribute("toDateTimeUtc", DataAttributeType.DateTimeUtc),
			new DataAttribute("deviceForwarding", DataAttributeType.String),
		};

		#endregion
		#region Public properties (too big to be properties)

		/// <summary>
		/// Gets or sets the activity template reference.
		/// </summary>
		public DataObjectReference ActivityTemplate {
			get {
				return this.GetDataObjectReferenceSafe("activityTemplate");
			}
			set {
				// A null reference removes the attribute instead of storing an empty reference, so
				// the getter then returns whatever GetDataObjectReferenceSafe yields for a missing
				// attribute.
				if (value == null) {
					RemoveAttribute("activityTemplate");
					return;
				} else {
					this.SetDataObjectReference("activityTemplate", value, false);
					return;
				}
			}
		}

		/// <summary>
		/// Gets the <see cref="ActivityDataObject"/> to attribute name map.
		/// </summary>
		protected override IReadOnlyDictionary<string, string> AttributeToPropertyMap {
			get {
				return _AttributeToPropertyMap;
			}
		}

		/// <summary>
		/// Returns the call profile.
		/// </summary>
		[WPToken.DataObject(NAME, 4)]
		public DataObjectReference CallProfile {
			get {
				return this.GetDataObjectReferenceSafe("callProfile");
			}
			set {
				this.SetDataObjectReference("callProfile", value, true);
			}
		}

		/// <summary>
		/// Returns the device forwarding class.
		/// </summary>
		[WPToken.DataObject(NAME, 3)]
		public DeviceClassForwardingKind DeviceForwardingClass {
			// DeviceForwardingClass and DeviceForwardingUri share the single "deviceForwarding"
			// attribute. The same text is read either as an enum name or as a URI, and setting
			// either property overwrites the other.
			get {
				return this.GetEnumSafe<DeviceClassForwardingKind>(
					"deviceForwarding",
					DeviceClassForwardingKind.All,
					DeviceClassForwardingKind.URI
				);
			}
			set {
				// Stored as the enum name, so renaming a DeviceClassForwardingKind member changes
				// the stored value.
				SetAttributeString("deviceForwarding", value.ToString(), DataAttributeType.String);
			}
		}

		/// <summary>
		/// Returns the device URI.
		/// </summary>
		[WPToken.DataObject(NAME, 3)]
		public Uri DeviceForwardingUri {
			get {
				return this.GetUriSafe("deviceForwarding");
			}
			set {
				// Clearing the URI also clears DeviceForwardingClass, because both read the same
				// attribute.
				if (value == null) {
					RemoveAttribute("deviceForwarding");
					return;
				}
				SetAttributeString("deviceForwarding", value.ToString(), DataAttributeType.String);
			}
		}

		/// <summary>
		/// Gets or sets the start time.
		/// </summary>
		/// <value>The default value is <see cref="DateTime.MinValue"/>.</value>
		public DateTime FromDateTimeUtc {
			get {
				// A missing start time reads as DateTime.MinValue, not null, so callers cannot
				// tell "unset" from "minimum".
				return this.GetDateTimeUtcSafe("fromDateTimeUtc") ?? DateTime.MinValue;
			}
			set {
				this.SetDateTimeUtc("fromDateTimeUtc", value);
			}
		}

		/// <summary>
		/// Specifies whether <see cref="RedirectNumber"/> has a value.
		/// </summary>
		public bool HaveRedirectNumber {
			get {
				return !string.IsNullOrEmpty(RedirectNumber);
			}
		}

		/// <summary>
		/// Specifies whether <see cref="Title"/> has a value.
		/// </summary>
		public bool HaveTitle {
			get {
				return !string.IsNullOrEmpty(Title);
			}
		}

		/// <summary>
		/// Gets a value indicating whether this activity is active.
		/// </summary>
		[TODO("this becomes untrusted once the DataObject has been modified")]
		public bool IsActive {
			// Read-only here; the value comes only from the attribute as received.
			get {
				return this.GetBooleanSafe("isActive");
			}
		}

		/// <summary>
		/// Specifies whether the activity is recurring.
		/// </summary>
		public bool IsRecurring {
			get {
				// An activity counts as recurring exactly when it has a "master" reference.
				return MasterActivity != null;
			}
		}

		/// <summary>
		/// Gets the master dataobject reference.
		/// </summary>
		/// <value>May return <c>null</c>.</value>
		[WPToken.DataObject(NAME, 3)]
		public DataObjectReference MasterActivity {
			get {
				return this.GetDataObjectReferenceSafe("master");
			}
		}

		/// <summary>
		/// Gets the origin of the activity.
		/// </summary>
		public ActivityOrigin Origin {
			get {
				return this.GetEnumSafe("origin", ActivityOrigin.Unknown, ActivityOrigin.Operator);
			}
		}

		[TODO]
		public string RedirectNumber {
			get {
				return GetStringSafe("redirectNumber");
			}
			set {
				this.SetString("redirectNumber", value);
			}
		}

		/// <summary>
		/// Gets or sets the presence status.
		/// </summary>
		/// <value>The default value is <see cref="PresenceStatus.Busy"/>.</value>
		public PresenceStatus Status {
			get {
				// The template supplies "Busy" for a new activity; this getter falls back to
				// Offline when the attribute is absent or unreadable.
				return this.GetEnumSafe("status", PresenceStatus.Offline, PresenceStatus.Offline);
			}
			set {
				this.SetEnum("status", value);
			}
		}

		/// <summary>
		/// Gets or sets the status subject.
		/// </summary>
		public string Subject {
			get {
				return GetStringSafe("subject");
			}
			set {
				this.SetString("subject", value);
			}
		}

		/// <summary>
		/// Gets or sets the title.
		/// </summary>
		public string Title {
			get {
				return GetStringSafe("title");
			}
			set {
				this.SetString("title", value);
			}
		}

		/// <summary>
		/// Gets or sets the end time.
		/// </summary>
		/// <value>The default value is <c>null</c>.</value>
		public DateTime? ToDateTimeUtc {
			get {
				return this.GetDateTimeUtcSafe("toDateTimeUtc");
			}
			set {
				// Assigning null removes the end time, which makes UntilFurtherNotice true.
				if (value.HasValue) {
					this.SetDateTimeUtc("toDateTimeUtc", value.Value);
					return;
				}
				RemoveAttribute("toDateTimeUtc");
			}
		}

		/// <summary>
		/// Gets the template.
		/// </summary>
		public override IReadOnlyList<DataAttribute> Template {
			get {
				return ms_Template;
			}
		}

		/// <summary>
		/// Gets or sets the value indicating whether calls will be forwarded to next workday.
		/// </summary>
		/// <value>The default value is <c>false</c>.</value>
		public bool ToNextWorkDay {
			get {
				return this.GetBooleanSafe("nextWorkDay");
			}
			set {
				this.SetBoolean("nextWorkDay", value);
			}
		}

		/// <summary>
		/// Specifies whether the time of this activity is by occurrence of an event, instead of a discrete time span.
		/// </summary>
		public bool UntilFurtherNotice {
			get {
				// An activity with no end time is open-ended.
				return ToDateTimeUtc == null;
			}
		}

		#endregion
		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="ActivityDataObject"/>.
		/// </summary>
		internal ActivityDataObject(WPContext cx, DataObjectContext _cx)
			: base(cx, _cx, NAME)
		{}

		/// <summary>
		/// Initializes a new instance of the <see cref="ActivityDataObject"/>.
		/// </summary>
		internal ActivityDataObject(WPContext cx, DataObjectContext _cx, string id, IReadOnlyList<DataAttribute> attributes)
			: base(cx, _cx, NAME, id, attributes)
		{}

		#endregion
		#region Protected virtual methods

		/// <summary>
		/// Raises the <see cref="DataObject.AttributeChanged"/> event.
		/// </summary>
		/// <param name="name">Name of the attribute that changed.</param>
		protected override void OnAttributeChanged(string name) {
			// The base raises changes for mapped properties. DeviceForwardingUri, HaveTitle, IsRecurring
			// and UntilFurtherNotice are derived and missing from the map, so their notifications are
			// raised here after the base call.
			base.OnAttributeChanged(name);
			switch (name) {
				case "deviceForwarding":
					InvokePropertyChanged("DeviceForwardingUri");
					break;
				case "master":
					InvokePropertyChanged("IsRecurring");
					break;
				case "title":
					InvokePropertyChanged("HaveTitle");
					break;
				case "toDateTimeUtc":
					InvokePropertyChanged("UntilFurtherNotice");
					break;
			}
		}
		#endregion

	}
	#endregion
}
