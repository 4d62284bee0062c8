using System;

using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.Schema;
using Welnolin.LanbeNo.Schema.Softphone;

namespace Welnolin.LanbeNo.Softphone {
	/// <summary>
	/// <para>Options used when making calls from a <see cref="SPModule"/>.</para>
	/// </summary>
	public sealed class MakeCallOptions {
		/// <summary>
		/// <para><see cref="Uri"/> for the caller to present to the remote party; defaults to the line registration identity.</para>
		/// </summary>
		[WPToken.Object("SPLine", 2)]
		public Uri CallerAddress;

		/// <summary>
		/// <para>Display name for the caller to present to the remote party; defaults to <see cref="SPLine.DisplayName"/>.</para>
		/// </summary>
		[WPToken.Object("SPLine", 2)]
		public string CallerDisplayName;

		/// <summary>
		/// <para>The <see cref="DataObjectReference"/> to correlate the call with.</para>
		/// </summary>
		[WPToken.Object("SPLine", 2)]
		public DataObjectReference CorrelationDataObject;

		/// <summary>
		/// <para>Display name to use in events and other indication that use of the outbound call will be made.</para>
		/// </summary>
		public string DisplayName;

		/// <summary>
		/// <para>The call's <see cref="Softphone.MakeCallIntent"/>.</para>
		/// </summary>
		public MakeCallIntent Intent;

		/// <summary>
		/// <para>The call's priority.</para>
		/// <para>Zero (0) indicates no priority.</para>
		/// </summary>
		[WPToken.Object("SPLine", 2)]
		public int Priority;

		/// <summary>
		/// <para>Returns a shallow, field by field copy of the current <see cref="MakeCallOptions"/> instance.</para>
		/// </summary>
		public MakeCallOptions Clone() {
			// Shallow copy: CallerAddress and CorrelationDataObject are shared with the original.
			return ((MakeCallOptions) MemberwiseClone());
		}

		internal static SPMakeCallRequest CreateRequest(Uri destinationUri, MakeCallOptions options, WPTarget target) {
			// DestinationUri is required; a null destinationUri throws here.
			var request = new SPMakeCallRequest() {
				DestinationUri = destinationUri.ToString(),
				Target = target
			};
			// With null options the request carries only destination and target, and every other
			// field keeps its default.
			if (options != null) {
				request.CallerDisplayName = options.CallerDisplayName;
				// A missing caller address leaves CallerUri null rather than failing.
				request.CallerUri = options.CallerAddress?.ToString();
				request.DisplayName = options.DisplayName;
				request.Intent = (int) options.Intent;
				request.Priority = options.Priority;
				var dataObject = options.CorrelationDataObject;
				// Without a correlation object both correlation fields stay unset.
				if (dataObject != null) {
					request.CorrelationObjectClass = dataObject.ObjectClass;
					request.CorrelationObjectId = dataObject.ObjectId;
				}
			}
			return request;
		}
	}
}
