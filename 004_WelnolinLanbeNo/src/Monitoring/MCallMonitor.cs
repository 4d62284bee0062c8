/*
 * Provides a call monitor whose one operation places a call: MakeCallAsync checks the destination,
 * packs both URIs into an SPMakeCallRequest aimed at this monitor, sends it over the context's
 * connection and returns the response result.
 */
namespace Welnolin.LanbeNo.Monitoring {

	using System;
	using Welnolin.LanbeNo.Schema;
	using Welnolin.LanbeNo.Schema.Softphone;

	public sealed class MCallMonitor : MMonitorBase<MCallMonitorPermission> {
		public const string NAME = "MCallMonitor";

		public override string ObjectType => NAME;

		internal MCallMonitor(LogWriter log, WPContext cx) : base(log, cx) {
		}//cctor

		/// <summary>
		/// An omitted callerUri goes into the request as null.
		/// </summary>
		public async System.Threading.Tasks.Task<WPResult> MakeCallAsync(Uri destinationUri, Uri callerUri=null) {
			Constraints.NotNull(destinationUri, nameof(destinationUri));
			var request = new SPMakeCallRequest {
				Target         = new WPTarget(this),
				DestinationUri = destinationUri.ToString(),
				CallerUri      = callerUri?.ToString()
			};
			var response = await ExtensionMethods.SuppressContextFlow(base.Context.Connection.SendAsync<SPMakeCallResponse>(this, request));
			var x = (bool)response.Result;
			return response.Result;
		}//func
	}//sealed class
}
