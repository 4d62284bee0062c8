using System;
using System.Threading.Tasks;
using Welnolin.LanbeNo.Schema.Presence;

namespace Welnolin.LanbeNo.Monitoring
{
	/// <summary>
	/// A monitor for aggregating a single user's presence information that is backed by a ucwa instance (see <see cref="UcwaStatus"/>).
	/// <para>
	/// Because of the aforementioned statements, this monitor is not possible to exist otherwise.
	/// </para>
	/// <para>
	/// This is a <see cref="MObjectSubTypedManager{TObject}"/> based object. This means that it does not need to be
	/// added to the <see cref="MPresenceMonitoring.Objects"/> collection for notifications to work and means it can be
	/// used to notify for an object that may or may not already exist elsewhere. Meaning, there are other canonical
	/// objects that can be obtained by other sub type <see cref="MObjectSubTypedManager{TObject}"/> for
	/// <see cref="MPresenceMonitoring"/> but they will contain different information.
	/// </para>
	/// </summary>
	/// <seealso cref="WPObject.GetDescendents{T}(bool, Predicate{T})"/>
	public sealed class MPresenceSSMonitor : MMonitorBase<MPresencePermission>
	{
		/// <summary>
		/// <see cref="WPObject.ObjectType"/>
		/// </summary>
		public new const string NAME = "MPresenceSSMonitor";

		/// <summary>
		/// <see cref="WPObject.ObjectType"/>
		/// </summary>
		public override string ObjectType
		{
			get { return NAME; }
		}

		internal MPresenceSSMonitor(LogWriter log, WPContext cx) : base(log, cx)
		{
		}

		/// <summary>
		/// Stops monitoring this target.
		/// </summary>
		/// <returns>the result</returns>
		public async Task<WPResult> ClearPresenceAsync()
		{
			// The request targets this monitor object itself, not a MonitorTarget. This is
			// identical to MPresenceMonitor.ClearPresenceAsync.
			PresenceClearRequest req = new PresenceClearRequest()
			{
				Target = new Schema.WPTarget(this),
			};
			var result = await Context.Connection.SendAsync<PresenceClearResponse>(this, req).SuppressContextFlow();
			// The result reflects only the server's response; this object is not removed locally
			// here.
			return result.Result;
		}
	}
}
