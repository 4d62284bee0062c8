/*
 * Starts a monitor for the session's targets and resolves the returned id to a local MMonitor, and
 * attaches data objects to a matching child monitor. StartMonitorAsync sends the target URIs and
 * filters, then waits with a limit of 5000 for the monitor object to appear in the context's
 * object store. AutoAttach finds a master monitor, either by the object's point of view or by the
 * session identity's "ipPhone" extension, then picks its child whose ObjectClass matches the
 * object's class.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Welnolin.LanbeNo.Connections;
using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.DataObjects.Classes;
using Welnolin.LanbeNo.Monitoring.Filters;
using Welnolin.LanbeNo.Sessions;
using schema = Welnolin.LanbeNo.Schema.Monitoring;

namespace Welnolin.LanbeNo.Monitoring
{
	public sealed partial class MModule : WPSessionModuleBase
	{
		public const string NAME = "MModule";

		public override string ModuleName => NAME;

		internal MModule(LogWriter log, WPContext cx, WPSession session)
			: base(log, cx, session)
		{
		}

		public async Task<WPOutput<MMonitor>> StartMonitorAsync(
			IReadOnlyList<MonitorTarget> targets,
			IReadOnlyList<MonitorFilter> filters = null)
		{
			Constraints.NotNull(targets, nameof(targets));
			// An empty list is rejected here, so the request always carries at least one target.
			if (targets.Count == 0)
				throw new ArgumentException("must provide at least one target", nameof(targets));

			var m = new schema.MonitorStartRequest
			{
				Filters = schema.MonitorStartRequest.CreateFilters(filters),
				SessionId = p_Session.ObjectId,
				Targets = new string[targets.Count]
			};

			for (int i = 0, l = targets.Count; i < l; i++)
				m.Targets[i] = targets[i].Uri.ToString();

			var r = await p_Context.Connection.SendAsync<schema.MonitorStartResponse>(this, m)
				.SuppressContextFlow();

			// A failed send returns its result unchanged, and no monitor object is waited for.
			if (!r.Result)
				return new WPOutput<MMonitor>(r.Result);

			p_Log.Info("monitor start success");

			var id = r.Response.MonitorId;
			if (string.IsNullOrEmpty(id))
			{
				p_Log.Error("monitor started with but no monitor identifier returned");
				return new WPOutput<MMonitor>(ErrorCode.UnknownError,
					"Success without monitor id");
			}

			// The cast yields null both when the wait ends without an object and when the found
			// object is not an MMonitor.
			var monitor = await p_Context.Objects.WaitForObject(id, 5000)
				.SuppressContextFlow() as MMonitor;

			if (monitor == null)
			{
				p_Log.Error("timeout when waiting for monitor object with id: " + id);
				return new WPOutput<MMonitor>(ErrorCode.UnknownError,
					"Success with monitor id; timeout when waiting for object: " + id);
			}

			p_Log.Info("monitor started with (and retreived) with id: " + id);
			return new WPOutput<MMonitor>(monitor);
		}
	}

	public sealed partial class MModule
	{
		internal bool AutoAttach(DataObject dataObject)
		{
			var monitor = GetDataObjectMonitor(dataObject);
			// False means no master monitor or no child of a matching class was found.
			if (monitor == null)
				return false;

			monitor.Attach(dataObject);
			return true;
		}

		private MDataObjectMonitor GetDataObjectMonitor(DataObject dataObject)
		{
			var dataObjectClass = dataObject.ObjectClass;
			MMasterMonitor mm = null;
			if (dataObject.DataObjectContext.HasPointOfView)
			{
				mm = Context.Objects.Find((MMasterMonitor p) =>
				{
					return p.TargetDataObject != null &&
					dataObject.DataObjectContext.PointOfView.Equals(p.TargetDataObject);
				});
			}
			else
			{
				var iido = Session?.IdentityDataObject as UserDataObject;
				if (iido == null)
					return null;

				// Without an "ipPhone" value there is no extension to match a master monitor, so
				// nothing is attached.
				if (!iido.TryGetString("ipPhone", out string ext))
					return null;

				mm = Context.Objects.Find((MMasterMonitor p) => p.Extension == ext);
			}

			if (mm == null)
				return null;

			return mm.FindChildInternal((MDataObjectMonitor p) =>
			{
				return p.ObjectClass == dataObjectClass;
			});
		}
	}
}
