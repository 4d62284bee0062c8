using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Welnolin.LanbeNo.Presence;
using Welnolin.LanbeNo.Security;

namespace Welnolin.LanbeNo.DataObjects.Classes {
	#region CallHistoryDataObject

	/// <summary>
	/// Contains information about a historic call.
	/// </summary>
	/// <seealso cref="CallHistoryType"/>
	public class CallHistoryDataObject : DataObject {

		#region Public constants

		public const string NAME = "call-history";

		#endregion
		#region Private fields

		/// <summary>
		/// Caches the identity once it has been built; it is not rebuilt when the eid attributes
		/// change later.
		/// </summary>
		private EIDIdentity? m_eidIdentity;

		#endregion
		#region Public properties

		/// <summary>
		/// Gets the title of the <see cref="ActivityDataObject"/> that caused the call through the initiating phone service.
		/// </summary>
		public string ActivityTitle {
			get {
				// "ivrCause" holds the activity title only when Cause is Activity; otherwise it
				// holds a cause name and null is returned.
				return (this.Cause == CallHistoryCause.Activity)
					? GetStringSafe("ivrCause")
					: null
				;
			}
		}

		/// <summary>
		/// Gets the object reference that answered the call.
		/// </summary>
		[WPToken.DataObject(NAME, 3)]
		public DataObjectReference AnsweredBy {
			get {
				return this.GetDataObjectReferenceSafe("answeredBy");
			}
		}

		/// <summary>
		/// Gets the address of device that answered the call.
		/// </summary>
		/// <value>The forwarding number or SIP URI.</value>
		[WPToken.DataObject(NAME, 3)]
		public string AnsweredByAddress {
			get {
				return GetStringSafe("answeredByAddress");
			}
		}

		/// <summary>
		/// Gets the logical type of the call.
		/// </summary>
		public CallHistoryType CallType {
			get {
				return this.GetEnumSafe(
					"callType",
					CallHistoryType.InboundCall,
					CallHistoryType.InboundCall
				);
			}
		}

		/// <summary>
		/// Gets a value indicating whether the user has the power to tag or un-tag the call.
		/// </summary>
		public bool CanSetTag {
			get {
				return HasAttribute("fnSetTag", DataAttributeType.Function);
			}
		}

		/// <summary>
		/// Gets the original cause of the call if owned as the initiating party.
		/// </summary>
		public CallHistoryCause Cause {
			get {
				// Only IVR calls carry a cause; every other call type reports Unknown.
				if (this.CallType == CallHistoryType.IvrCall) {
					// A localized string in "ivrCause" marks an activity title rather than an enum
					// name, so the type is checked before any enum parse.
					if (GetAttributeType("ivrCause") == DataAttributeType.LocalizedString) {
						return CallHistoryCause.Activity;
					}

					return this.GetEnumSafe(
						"ivrCause",
						CallHistoryCause.Unknown,
						CallHistoryCause.Unknown
					);
				}

				return CallHistoryCause.Unknown;
			}
		}

		/// <summary>
		/// Gets the reference that made this call complete.
		/// </summary>
		public DataObjectReference CompletaryDataObjectReference {
			get {
				return this.GetDataObjectReferenceSafe("completaryDataObjectReference");
			}
		}

		/// <summary>
		/// Gets the complementary party  that caused the call through the initiating phone service.
		/// </summary>
		public string CompletaryParty {
			get {
				return GetStringSafe("completaryParty");
			}
		}

		/// <summary>
		/// Gets the calling party.
		/// </summary>
		public DataObjectReference DataObjectReference {
			get {
				return this.GetDataObjectReferenceSafe("dataObjectReference");
			}
		}

		/// <summary>
		/// Gets the date and time this call history dataobject was created in UTC.
		/// </summary>
		public DateTime DateCreatedUtc {
			get {
				DateTime? dt = this.GetDateTimeUtcSafe("dateCreatedUtc");
				return dt.HasValue ? dt.Value : DateTime.MinValue;
			}
		}

		/// <summary>
		/// Gets the duration of the call.
		/// </summary>
		public TimeSpan Duration {
			get {
				// The attribute counts whole seconds, e.g. 90 gives 00:01:30.
				return TimeSpan.FromSeconds(this.GetInt32Safe("durationSeconds"));
			}
		}

		/// <summary>
		/// Gets the EID identity that initiated this call.
		/// </summary>
		public EIDIdentity EIDIdentity {
			get {
				// With no provider or no reference, the default identity is returned without
				// caching, so a later read tries again.
				if (!m_eidIdentity.HasValue) {
					string provider = GetStringSafe("eidProvider");
					if (string.IsNullOrEmpty(provider)) {
						return default(EIDIdentity);
					}
					string id = GetStringSafe("eidReference");
					if (string.IsNullOrEmpty(id)) {
						return default(EIDIdentity);
					}
					string name = GetStringSafe("eidName");
					string ssn = GetStringSafe("eidSSN");

					EIDProvider eidProvider;
					// An unrecognised provider name becomes Unknown instead of failing; the
					// identity is still built.
					if (!Enum.TryParse(provider, out eidProvider)) {
						eidProvider = EIDProvider.Unknown;
					}

					m_eidIdentity = new EIDIdentity(eidProvider, id, name, ssn);
				}
				return m_eidIdentity.Value;
			}
		}

		public bool HaveActivityTitle {
			get {
				return !string.IsNullOrEmpty(ActivityTitle);
			}
		}

		public bool HaveCompletaryParty {
			get {
				return !string.IsNullOrEmpty(CompletaryParty);
			}
		}

		/// <summary>
		/// Gets a value indicating whether this call history dataobject tells the caller left a message.
		/// </summary>
		/// <value>If the value is <c>true</c> <see cref="Message"/> may be called.</value>
		public bool HaveMessage {
			get {
				return HasAttribute("message");
			}
		}
		public bool HaveOtherParty {
			get {
				return !string.IsNullOrEmpty(OtherParty);
			}
		}

		/// <summary>
		/// Gets the <see cref="MessageDataObject"/> object reference.
		/// </summary>
		/// <value>This property may return <c>null</c>.</value>
		public DataObjectReference Message {
			get {
				return this.GetDataObjectReferenceSafe("message");
			}
		}

		/// <summary>
		/// Gets the other party of the call.
		/// </summary>
		[TODO]
		public string OtherParty {
			get {
				return GetStringSafe("otherParty");
			}
		}

		/// <summary>
		/// Gets the <see cref="UserDataObject"/> reference that tagged the call.
		/// </summary>
		/// <value>This property may return <c>null</c>.</value>
		public DataObjectReference TaggedBy {
			get {
				return this.GetDataObjectReferenceSafe("taggedBy");
			}
		}

		/// <summary>
		/// Gets the wait time of the call while it was in queue.
		/// </summary>
		public TimeSpan WaitTime {
			get {
				return TimeSpan.FromSeconds(this.GetInt32Safe("waitTimeSeconds"));
			}
		}

		#endregion
		#region Constructors and finalizer

		/// <summary>
		/// Initializes a new instance of the <see cref="CallHistoryDataObject"/>.
		/// </summary>
		internal CallHistoryDataObject(WPContext cx, DataObjectContext _cx, string id, IReadOnlyList<DataAttribute> attributes)
			: base(cx, _cx, NAME, id, attributes)
		{}

		#endregion
		#region Public operations (methods)

		/// <summary>
		/// Sets the tag on the call to the current user asynchronously.
		/// </summary>
		public async Task<WPResult> SetTagAsync(bool setTag) {
			// Returns only the Result of the invocation of the "fnSetTag" function attribute.
			// CanSetTag reports whether that attribute is present.
			return (await InvokeAttributeAsync("fnSetTag", setTag).SuppressContextFlow()).Result;
		}

		#endregion
		#region Protected virtual methods

		/// <summary>
		/// Raises the <see cref="DataObject.AttributeChanged"/> event.
		/// </summary>
		/// <param name="name">Name of the attribute that changed.</param>
		protected override void OnAttributeChanged(string name) {
			// These three attributes raise their own notifications and are not passed to the base;
			// every other attribute is.
			if (name == "message") {
				InvokePropertyChanged("Message", "HaveMessage");
			} else if (name == "taggedBy") {
				InvokePropertyChanged("TaggedBy");
			} else if (name == "fnSetTag") {
				InvokePropertyChanged("CanSetTag");
			} else {
				base.OnAttributeChanged(name);
			}
		}
		#endregion

	}
	#endregion
}
