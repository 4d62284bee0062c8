using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Welnolin.LanbeNo.Connections;
using Welnolin.LanbeNo.Schema;
using Welnolin.LanbeNo.Schema.Monitoring;
namespace Welnolin.LanbeNo.Monitoring
{
	[TODO("perform some tree climbing the present a 'super-aggregate generic state'")]
	/// <summary>
	/// A top-level monitor the represents a collection of sub monitors.
	/// When a monitor is added on the server, then any <see cref="MMonitor"/> corresponding to that monitor will have that
	/// monitor object placed in them. See the <see cref="GetMonitors"/> method. Additionally, the <see cref="MonitorAdded"/>
	/// and <see cref="MonitorRemoved"/> events are fired as appropriate.
	/// <para>
	/// Use the <see cref="MModuleMonitoring"/> or <see cref="MPresenceMonitoring"/> <see cref="MObjectManager"/>s to create
	/// instances of this monitor.
	/// </para>
	/// </summary>
	public sealed class MMonitor : WPObject
	{

		/// <summary>
		/// Notifies of a monitor being added.
		/// <para>
		/// This event will immediately invoke the given <see cref="MMonitorDelegate"/> for each known monitor.
		/// </para>
		/// </summary>
		/// <value>the called returns nothing, the first argument is the monitor, the second argument is the monitor that
		/// was added</value>
		public event MMonitorDelegate MonitorAdded
		{
			// The handler is stored before the replay, so a monitor added during the replay is
			// still delivered, possibly twice.
			add
			{
				Constraints.NotNull(value, null);
				e_MonitorAdded += value;
				IReadOnlyList<MMonitorBase> monitors;
				if (0 == (monitors = GetMonitors()).Count) return;
				for (int i = 0, l = monitors.Count; i < l; i++)
				{
					MMonitorBase monitor;
					// Replays every monitor already in the tree, so a late subscriber sees the
					// same sequence an early one would have.
					value(this, monitor = monitors[i]);
				}
			}
			remove
			{
				e_MonitorAdded -= value;
			}
		}

		/// <summary>
		/// Notifies of a monitor being removed that was previously added.
		/// </summary>
		/// <value>the called returns nothing, the first argument is the monitor, the second argument is the monitor that
		/// was removed</value>
		public event MMonitorDelegate MonitorRemoved
		{
			add
			{
				e_MonitorRemoved += value;
			}
			remove
			{
				e_MonitorRemoved -= value;
			}
		}



		/// <summary>
		/// <see cref="MMonitor.ObjectType"/>
		/// </summary>
		public const string NAME = "MMonitor";
		private static readonly SendResult<MonitorTargetAddResponse> ms_InternalSuccessResponse = new SendResult<MonitorTargetAddResponse>(WPResult.Success, new MonitorTargetAddResponse());
		private static readonly Task<SendResult<MonitorTargetAddResponse>> ms_InternalSuccessResponseTask = Task.FromResult(ms_InternalSuccessResponse);

		private event MMonitorDelegate e_MonitorAdded;
		private event MMonitorDelegate e_MonitorRemoved;
		private readonly List<MMasterMonitor> m_Relatives = new List<MMasterMonitor>();
		/// <summary>
		/// Per-target cache. A pending task means a request is in flight, a null value means the
		/// server already has the target, and no entry means it must be sent.
		/// </summary>
		private readonly Dictionary<MonitorTarget, Task<SendResult<MonitorTargetAddResponse>>> m_RequestedTargets = new Dictionary<MonitorTarget, Task<SendResult<MonitorTargetAddResponse>>>();


		internal MMonitor(LogWriter log, WPContext cx) : base(log, cx)
		{
		}




		/// <summary>
		/// Adds a target that this monitor will monitor.
		/// </summary>
		/// <param name="target">what is being monitored. This can be a registered/ide, email, etc.</param>
		/// <returns>if this is <see cref="WPResult.IsSuccess"/>, then the monitor is successfully monitoring the given
		/// target. Otherwise the monitor failed and this monitor is not monitoring the given target</returns>
		/// <exception cref="ArgumentException">the target is an invalid target</exception>
		public async Task<WPResult> AddTargetAsync(MonitorTarget target)
		{
			if (!target.IsValid)
				throw new ArgumentException("invalid target provided", "target");

			bool isOwner = false;
			Task<SendResult<MonitorTargetAddResponse>> task;
			// Checking and inserting under one lock means two callers asking for the same target
			// share a single server request.
			lock (m_RequestedTargets) //quick check and be sure we don't add multiple console requests
			{
				if (!m_RequestedTargets.TryGetValue(target, out task))
				{
					MonitorTargetAddRequest req = new MonitorTargetAddRequest()
					{
						MonitorId = ObjectId,
						Target = target.ToString(),
					};
					task = Context.Connection.SendAsync<MonitorTargetAddResponse>(this, req);
					m_RequestedTargets.Add(target, task);
					isOwner = true;
				}
			}
			// A null entry is the marker for a target the server has already confirmed.
			if (null == task) return WPResult.Success; //the console already has the target
			var result = await task.SuppressContextFlow();
			// if this is the owner of the request, then update the remove the cache, but before hand update it to null or
			// remove it.
			if (isOwner) lock (m_RequestedTargets)
			{
				if (result.Result) m_RequestedTargets[target] = null;
				else m_RequestedTargets.Remove(target);
			}
			return result.Result;
		}
		/// <summary>
		/// Adds many targets. Targets already confirmed are skipped, in-flight ones are awaited,
		/// and the rest go out in one request. Always returns success; individual failures are not
		/// reported.
		/// </summary>
		public async Task<WPResult> AddTargetsAsync(IReadOnlyList<MonitorTarget> targets)
		{
			Constraints.NotNull(targets, "targets");
			if (!ServerSupportsMultipleTargets)
			{
				p_Log.Info("server does not support adding multiple targets at once");
				Task[] tasks = new Task[targets.Count];
				for (int i = 0, l = targets.Count; i < l; i++)
					tasks[i] = AddTargetAsync(targets[i]);
				// Each per-target call is awaited only for completion; their own results are
				// discarded.
				await Task.WhenAll(tasks).SuppressContextFlow();
				return WPResult.Success;
			}

			List<MonitorTarget> targetList = null;
			List<Task<SendResult<MonitorTargetAddResponse>>> taskList = null;
			Task<SendResult<MonitorTargetAddResponse>> batchTask = null;
			lock (m_RequestedTargets)
			{
				for (int i = 0, l = targets.Count; i < l; i++)
				{
					MonitorTarget target = targets[i];
					Task<SendResult<MonitorTargetAddResponse>> task;
					if (m_RequestedTargets.TryGetValue(target, out task))
					{
						// A null task here means the target is already confirmed, so there is
						// nothing to wait for.
						if (task != null) (taskList = taskList ?? new List<Task<SendResult<MonitorTargetAddResponse>>>(targets.Count)).Add(task);
					} else (targetList = targetList ?? new List<MonitorTarget>(targets.Count)).Add(target);
				}
				if (targetList != null)
				{
					string[] array = new string[targetList.Count];
					for (int i = 0, l = targetList.Count; i < l; i++)
						array[i] = targetList[i].ToString();
					MonitorTargetAddRequest req = new MonitorTargetAddRequest()
					{
						MonitorId = ObjectId,
						Targets = array,
					};
					Task<SendResult<MonitorTargetAddResponse>> task = batchTask = Context.Connection.SendAsync<MonitorTargetAddResponse>(this, req);
					// All new targets share one task, so a later single add of any of them awaits
					// this batch. Once it completes, entries become null on success or are removed
					// on failure.
					for (int i = 0, l = targetList.Count; i < l; i++)
						m_RequestedTargets.Add(targetList[i], task);
					(taskList = taskList ?? new List<Task<SendResult<MonitorTargetAddResponse>>>()).Add(task);
				}
			}
			if (taskList != null) await Task.WhenAll(taskList).SuppressContextFlow();
			if (batchTask != null) lock (m_RequestedTargets)
			{
				for (int i = 0, l = targetList.Count; i < l; i++)
				{
					Task<SendResult<MonitorTargetAddResponse>> current;
					if (!m_RequestedTargets.TryGetValue(targetList[i], out current) || current != batchTask) continue;
					if (batchTask.Result.Result) m_RequestedTargets[targetList[i]] = null;
					else m_RequestedTargets.Remove(targetList[i]);
				}
			}
			return WPResult.Success;
		}
		public IReadOnlyList<MMonitorBase> GetMonitors()
		{
			return GetDescendents<MMonitorBase>(true);
		}

		/// <summary>
		/// Subscribes to each master's child events and replays its existing monitors so
		/// MonitorAdded fires for them too.
		/// </summary>
		protected override void OnChildAdded(WPObject obj)
		{
			MMasterMonitor master = obj as MMasterMonitor;
			if (null != master)
			{
				master.ChildAddedEvent += Master_ChildAddedEvent;
				master.ChildRemovedEvent += Master_ChildRemovedEvent;
				m_Relatives.Add(master);
				IReadOnlyList<MMonitorBase> monitors = master.GetDescendents<MMonitorBase>(true);
				for (int i = 0, l = monitors.Count; i < l; i++)
					Master_ChildAddedEvent(master, (WPObject)monitors[i]);
				return;
			}
		}

		/// <summary>
		/// Removes the given target.
		/// </summary>
		/// <param name="target">what is being monitored. This can be a registered/ide, email, etc.</param>
		/// <returns>if this is <see cref="WPResult.IsSuccess"/>, then the monitor is successfully no longer monitoring the
		/// given target. Otherwise something failed and the target is still left in an undefined monitoring state</returns>
		/// <exception cref="ArgumentException">the target is an invalid target</exception>
		public async Task<WPResult> RemoveTargetAsync(MonitorTarget target)
		{
			if (!target.IsValid)
				throw new ArgumentException("invalid target provided", "target");

			// Verbose formatting is guarded so the string is built only when it will be written.
			if (p_Log.IsVerboseEnabled) p_Log.Verbose(string.Format("RemoveTarget({0})", target));
			MonitorTargetRemoveRequest request = new MonitorTargetRemoveRequest()
			{
				MonitorId = ObjectId,
				Target = target.ToString(),
			};
			SendResult<MonitorTargetRemoveResponse> result = await Context.Connection.SendAsync<MonitorTargetRemoveResponse>(this, request).SuppressContextFlow();
			// The cache entry is dropped only on success, so a failed removal leaves the target
			// marked as added.
			if (result.Result) lock (m_RequestedTargets)
					m_RequestedTargets.Remove(target);
			return result.Result;
		}
		public async Task<WPResult> RemoveTargetsAsync(IReadOnlyList<MonitorTarget> targets)
		{
			Constraints.NotNull(targets, "targets");
			// This formats the list object itself, not the individual targets.
			if (p_Log.IsVerboseEnabled) p_Log.Verbose(string.Format("RemoveTarget({0})", targets));
			if (!ServerSupportsMultipleTargets)
			{
				p_Log.Info("server does not support removing multiple targets at once");
				Task[] array = new Task[targets.Count];
				for (int i = 0, l = targets.Count; i < l; i++)
					array[i] = RemoveTargetAsync(targets[i]);
				await Task.WhenAll(array).SuppressContextFlow();
				return WPResult.Success;
			}
			string[] strings = new string[targets.Count];
			for (int i = 0, l = targets.Count; i < l; i++)
				strings[i] = targets[i].ToString();
			MonitorTargetRemoveRequest request = new MonitorTargetRemoveRequest()
			{
				MonitorId = ObjectId,
				Targets = strings,
			};
			SendResult<MonitorTargetRemoveResponse> result = await Context.Connection.SendAsync<MonitorTargetRemoveResponse>(this, request).SuppressContextFlow();
			// On failure every entry is kept, even though the server may have removed some
			// targets.
			if (result.Result) lock (m_RequestedTargets) for (int i = 0, l = targets.Count; i < l; i++)
					m_RequestedTargets.Remove(targets[i]);
			return result.Result;
		}
		/// <summary>
		/// Stops monitoring this monitor and all target monitored by this monitor.
		/// </summary>
		/// <returns>the result.</returns>
		public async Task<WPResult> StopAsync()
		{
			MonitorStopRequest request = new MonitorStopRequest()
			{
				MonitorId = ObjectId,
			};
			SendResult<MonitorStopResponse> result = await Context.Connection.SendAsync<MonitorStopResponse>(this, request).SuppressContextFlow();
			// The object is removed locally only after the server confirms the stop.
			if (result.Result) Context.Objects.Remove(this);
			return result.Result;
		}

		private void Child_ChildAddedEvent(WPObject arg1, WPObject arg2)
		{
			Invoke(arg1, arg2, e_MonitorAdded);
		}
		private void Child_ChildRemovedEvent(WPObject arg1, WPObject arg2)
		{
			Invoke(arg1, arg2, e_MonitorRemoved);
		}

		private void Invoke(WPObject arg1, WPObject arg2, MMonitorDelegate e)
		{
			MMonitorDelegate del;
			// Copying the delegate to a local avoids a race with unsubscription between the null
			// check and the call.
			if (null != (del = e) && ((arg1 is MMasterMonitor) || (arg1 is MMonitorBase)) && arg2 is MMonitorBase) del(this, (MMonitorBase)arg2);
		}

		private void Master_ChildAddedEvent(WPObject arg1, WPObject arg2)
		{
			if (arg2 is MMonitorBase)
			{
				// Subscribing to each monitor's own child events lets MonitorAdded and
				// MonitorRemoved report monitors nested one level below a master.
				arg2.ChildAddedEvent += Child_ChildAddedEvent;
				arg2.ChildRemovedEvent += Child_ChildRemovedEvent;
			}
			Invoke(arg1, arg2, e_MonitorAdded);
		}
		private void Master_ChildRemovedEvent(WPObject arg1, WPObject arg2)
		{
			if (arg2 is MMonitorBase)
			{
				// Unsubscribes the same handlers added in Master_ChildAddedEvent so a removed
				// monitor no longer raises events.
				arg2.ChildAddedEvent -= Child_ChildAddedEvent;
				arg2.ChildRemovedEvent -= Child_ChildRemovedEvent;
			}
			Invoke(arg1, arg2, e_MonitorRemoved);
		}




		/// <summary>
		/// The nondifferentiated object type name for this object.
		/// </summary>
		/// <value>always <see cref="MMonitor.NAME"/></value>
		public override string ObjectType
		{
			get
			{
				return NAME;
			}
		}
		/// <summary>
		/// Gets whether or not the given module on the server supports using multiple targets for add/remove operations.
		/// </summary>
		/// <value>true if the module supports multiple targets, false otherwise</value>
		/// <seealso cref="MModule.Extensions"/>
		public bool ServerSupportsMultipleTargets
		{
			get
			{
				// Version 2 or higher of "MModule" is what enables the batched Targets field;
				// otherwise calls fall back to one request per target.
				return Context.ServerSupportsModule("MModule", 2);
			}
		}
	}
}
