using Welnolin.LanbeNo.Schema;
using Welnolin.LanbeNo.Schema.Softphone;

namespace Welnolin.LanbeNo.Softphone {
	/// <summary>
	/// <para>Options used when placing calls on hold from a <see cref="SPModule"/>.</para>
	/// </summary>
	public sealed class HoldOptions {
		/// <summary>
		/// <para>The hold's <see cref="Softphone.HoldIntent"/>.</para>
		/// </summary>
		public HoldIntent Intent;

		/// <summary>
		/// <para>Returns a shallow, field by field copy of the current <see cref="HoldOptions"/> instance.</para>
		/// </summary>
		public HoldOptions Clone() {
			return ((HoldOptions) MemberwiseClone());
		}

		/// <summary>
		/// Null options leave Intent at its default value.
		/// </summary>
		internal static SPHoldRequest CreateRequest(HoldOptions options, WPTarget target) {
			var request = new SPHoldRequest() {
				Target = target
			};
			if (options != null) {
				// The enum is sent as its integer value.
				request.Intent = (int) options.Intent;
			}
			return request;
		}
	}
}
