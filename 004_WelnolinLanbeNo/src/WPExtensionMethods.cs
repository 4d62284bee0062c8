using System;
using System.Threading.Tasks;
using System.Globalization;

using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.DataObjects.Classes;
using Welnolin.LanbeNo.Softphone;

namespace Welnolin.LanbeNo {
	/// <summary>
	/// Provides general extension methods for various types.
	/// </summary>
	public static class WPExtensionMethods {
		/// <summary>
		/// Returns a typed object instance if the instance type is assignable from its base type and variable type
		/// <typeparamref name="T"/>; returns null otherwise.
		/// </summary>
		public static ActivityDataObject AsActivity(this DataObject @this) {
			return Cast<ActivityDataObject>(@this);
		}

		/// <summary>
		/// Returns a typed object instance if the instance type is assignable from its base type and variable type
		/// <typeparamref name="T"/>; returns null otherwise.
		/// </summary>
		public static ActivityButtonDataObject AsActivityButton(this DataObject @this) {
			return Cast<ActivityButtonDataObject>(@this);
		}

		/// <summary>
		/// Returns a typed object instance if the instance type is assignable from its base type and variable type
		/// <typeparamref name="T"/>; returns null otherwise.
		/// </summary>
		public static ActivityTemplateDataObject AsActivityTemplate(this DataObject @this) {
			return Cast<ActivityTemplateDataObject>(@this);
		}

		/// <summary>
		/// Returns a typed object instance if the instance type is assignable from its base type and variable type
		/// <typeparamref name="T"/>; returns null otherwise.
		/// </summary>
		public static AttributeDataObject AsAttribute(this DataObject @this) {
			return Cast<AttributeDataObject>(@this);
		}

		/// <summary>
		/// Returns a typed object instance if the instance type is assignable from its base type and variable type
		/// <typeparamref name="T"/>; returns null otherwise.
		/// </summary>
		public static BuddyDataObject AsBuddy(this DataObject @this) {
			return Cast<BuddyDataObject>(@this);
		}

		/// <summary>
		/// Returns a typed object instance if the instance type is assignable from its base type and variable type
		/// <typeparamref name="T"/>; returns null otherwise.
		/// </summary>
		public static CallHistoryDataObject AsCallHistory(this DataObject @this) {
			return Cast<CallHistoryDataObject>(@this);
		}

		/// <summary>
		/// Returns a typed object instance if the instance type is assignable from its base type and variable type
		/// <typeparamref name="T"/>; returns null otherwise.
		/// </summary>
		public static CallProfileDataObject AsCallProfile(this DataObject @this) {
			return Cast<CallProfileDataObject>(@this);
		}

		/// <summary>
		/// Returns a typed object instance if the instance type is assignable from its base type and variable type
		/// <typeparamref name="T"/>; returns null otherwise.
		/// </summary>
		public static ConfigDataObject AsConfig(this DataObject @this) {
			return Cast<ConfigDataObject>(@this);
		}

		/// <summary>
		/// Returns a typed object instance if the instance type is assignable from its base type and variable type
		/// <typeparamref name="T"/>; returns null otherwise.
		/// </summary>
		public static ContactDataObject AsContact(this DataObject @this) {
			return Cast<ContactDataObject>(@this);
		}

		/// <summary>
		/// Returns a typed object instance if the instance type is assignable from its base type and variable type
		/// <typeparamref name="T"/>; returns null otherwise.
		/// </summary>
		public static DeviceDataObject AsDevice(this DataObject @this) {
			return Cast<DeviceDataObject>(@this);
		}

		/// <summary>
		/// Returns a typed object instance if the instance type is assignable from its base type and variable type
		/// <typeparamref name="T"/>; returns null otherwise.
		/// </summary>
		public static MessageDataObject AsMessage(this DataObject @this) {
			return Cast<MessageDataObject>(@this);
		}

		/// <summary>
		/// Returns a typed object instance if the instance type is assignable from its base type and variable type
		/// <typeparamref name="T"/>; returns null otherwise.
		/// </summary>
		public static SchemaDataObject AsSchema(this DataObject @this) {
			return Cast<SchemaDataObject>(@this);
		}

		/// <summary>
		/// Returns a typed object instance if the instance type is assignable from its base type and variable type
		/// <typeparamref name="T"/>; returns null otherwise.
		/// </summary>
		public static ShortcodeDataObject AsShortcode(this DataObject @this) {
			return Cast<ShortcodeDataObject>(@this);
		}

		/// <summary>
		/// Returns a typed object instance if the instance type is assignable from its base type and variable type
		/// <typeparamref name="T"/>; returns null otherwise.
		/// </summary>
		public static TelephonyGroupDataObject AsTelephonyGroup(this DataObject @this) {
			return Cast<TelephonyGroupDataObject>(@this);
		}

		/// <summary>
		/// Returns a typed object instance if the instance type is assignable from its base type and variable type
		/// <typeparamref name="T"/>; returns null otherwise.
		/// </summary>
		public static TelephonyGroupModeDataObject AsTelephonyGroupMode(this DataObject @this) {
			return Cast<TelephonyGroupModeDataObject>(@this);
		}

		/// <summary>
		/// Returns a typed object instance if the instance type is assignable from its base type and variable type
		/// <typeparamref name="T"/>; returns null otherwise.
		/// </summary>
		public static TelephonyRouteDataObject AsTelephonyRoute(this DataObject @this) {
			return Cast<TelephonyRouteDataObject>(@this);
		}

		/// <summary>
		/// Returns a typed object instance if the instance type is assignable from its base type and variable type
		/// <typeparamref name="T"/>; returns null otherwise.
		/// </summary>
		public static UserDataObject AsUser(this DataObject @this) {
			return Cast<UserDataObject>(@this);
		}


		/// <summary>
		/// Whether the object originates from this client, or false if the object is coming from somewhere else (like
		/// a remote call party as part of a conversation).
		/// </summary>
		public static bool IsSelf(this SPCallParty @this) {
			// Any origin other than Local, including remote parties in a conversation, returns
			// false.
			return (@this.Origin == SPCallOrigin.Local);
		}


		internal static async Task<WPResult> GetResult(this Welnolin.Web.Http.HttpResponse @this, LogWriter log) {
			Constraints.NotNull(log, "log");

			// Any status not listed, including 2xx, is reported as SERVER_FAILURE; callers are
			// expected to use this only for failed responses.
			ErrorCode code = ErrorCode.SERVER_FAILURE;
			switch(@this.StatusCode) {
			case 401:
			case 403:
			case 407:
				code = ErrorCode.AUTH_FAILURE;
				break;
			case 400:
			case 421:
				code = ErrorCode.INVALID_REQUEST;
				break;
			}

			string message = "HTTP " + @this.StatusCode + " " + @this.StatusText;
			string client_message = null;
			CultureInfo client_culture = null;
			string client_language;
			// The body is read as a user-facing message only when Content-Language is present, the
			// length is positive and the type is text/plain; otherwise client_message stays null.
			if(@this.Headers.TryGetString("Content-Language", out client_language)) {
				if(@this.ContentLength > 0) {
					string type = @this.ContentType;
					if(string.IsNullOrEmpty(type) == false && type.StartsWith("text/plain", StringComparison.OrdinalIgnoreCase)) {
						client_message = await @this.GetBodyStringAsync();
					}
				}

				// An unrecognised language tag is logged and leaves client_culture null; it does
				// not fail the whole result.
				try {
					client_culture = new CultureInfo(client_language);
				}
				catch(Exception ex) {
					log.Info("unknown culture '" + client_language + "': " + ex.Message);
				}
			}

			return new WPResult(code, message, client_message, client_culture);
		}

		internal static bool IsDialableUri(this System.Uri @this) {
			if(@this.Scheme == "tel") {
				// A bare "tel:" with no number is not dialable; any other tel URI is accepted
				// without further checks.
				if(@this.ToString().Equals("tel:", StringComparison.OrdinalIgnoreCase)) return false;
				return true;
			}
			if(@this.Scheme == "sip") {
				// A sip URI needs a user part, e.g. sip:alice@host qualifies but sip:host does
				// not.
				if(string.IsNullOrEmpty(@this.UserInfo)) return false;
				return true;
			}
			// Every urn URI counts as dialable, whatever its namespace.
			if(@this.Scheme == "urn") {
				return true;
			}
			return false;
		}

		internal static bool IsSecure(this CommunicationProfile @this) {
			// Only the WebSocket secure and HTTPS long polling profiles are secure; every other
			// value, including any added later, returns false.
			if(@this == CommunicationProfile.WebSocketSecure_JsonRpc || @this == CommunicationProfile.HttpsLongPolling_JsonRpc) return true;
			return false;
		}

		private static T Cast<T>(DataObject obj) where T : DataObject {
			// The "as" cast returns null for a null input or an unrelated type instead of
			// throwing, so every As* helper needs a null check by the caller.
			return (obj as T);
		}
	}
}
