/*
 * Ties one server connection to a set of client modules and a shared object collection, and routes
 * incoming server notifications to them. The constructor gives each context a process-wide
 * sequence number. It then builds the data object cache, custom action broker, object collection,
 * connection and modules in that order and registers the modules by name. NotificationReceived
 * sorts notifications by type and applies them to the object collection, the core module, the
 * wallboard, call parties, property bags or data object monitors. Failed requests and simple
 * messages of Normal, Warning or Error severity are reported through ContextError, and callbacks
 * set per exact object type run from ObjectCreated.
 */
using Welnolin.Text;
using Welnolin.LanbeNo.Connections;
using Welnolin.LanbeNo.Core;
using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.Monitoring;
using Welnolin.LanbeNo.Schema;
using Welnolin.LanbeNo.Schema.Core;
using Welnolin.LanbeNo.Schema.Monitoring;
using Welnolin.LanbeNo.Schema.Softphone;
using Welnolin.LanbeNo.Schema.Wallboard;
using Welnolin.LanbeNo.Security;
using Welnolin.LanbeNo.Sessions;
using Welnolin.LanbeNo.Softphone;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Welnolin.LanbeNo
{
	public sealed class WPContext : IDisposable
	{
		//
		//	state
		//

		private readonly IDictionary<Type, ObjectCreatedHandler> m_Handlers = new Dictionary<Type, ObjectCreatedHandler>();
		/// <summary>
		/// Set by the first Dispose call so that later calls, including the one from the finalizer,
		/// do nothing.
		/// </summary>
		private bool m_disposed;
		private readonly LogWriter m_Log;
		/// <summary>
		/// Filled once by RegisterModules, keyed by each module's ModuleName, and cleared on
		/// dispose.
		/// </summary>
		private readonly Dictionary<string, WPModule> m_Modules = new Dictionary<string, WPModule>();
		/// <summary>
		/// Shared by every context in the process and advanced only with Interlocked.Increment, so
		/// contexts built on different threads still get distinct ids.
		/// </summary>
		private static int ms_idCounter;

		//
		//	context modules
		//

		private readonly Connection m_Connection;
		private readonly CoreModule m_Core;
		private readonly CustomActionBroker m_CustomActionBroker;
		private readonly WPSessionModule m_SessionModule;
		private readonly SecurityModule m_SecurityModule;

		//
		//	other
		//

		private readonly int m_id;
		private readonly WPObjectCollection m_Objects;
		private readonly WPPlatformSettings m_Settings;
		private readonly DataObjectCache m_DataObjectCache;

		//
		//	events
		//

		public event EventHandler<WPContextErrorEventArgs> ContextError;

		//
		//	public properties
		//

		/// <summary>
		/// Gets the lanbeno server connection instance.
		/// </summary>
		public Connection Connection
		{
			get { return m_Connection; }
		}

		/// <summary>
		/// Gets the core module for this <see cref="T:WPContext"/>.
		/// </summary>
		/// <value>The core module.</value>
		public CoreModule Core
		{
			get { return m_Core; }
		}

		/// <summary>
		/// Gets an instance of <see cref="T:CustomActionBroker"/> that can be used to directly invoke custom actions.
		/// </summary>
		public CustomActionBroker CustomActionBroker
		{
			get { return m_CustomActionBroker; }
		}

		internal DataObjectCache DataObjectCache
		{
			get { return m_DataObjectCache; }
		}

		/// <summary>
		/// Gets a locally unique identifier for this context.
		/// </summary>
		/// <value>The unique identifier for this context.</value>
		/// <remarks>The environment-wide uniqueness of the identifier is guaranteed only until system reboot.</remarks>
		public int Id
		{
			get { return m_id; }
		}

		internal IReadOnlyDictionary<string, WPModule> Modules
		{
			get { return m_Modules; }
		}

		internal WPObjectCollection Objects
		{
			get { return m_Objects; }
		}

		/// <summary>
		/// Gets the security module for this <see cref="T:WPContext"/>.
		/// </summary>
		/// <value>The security module.</value>
		public SecurityModule Security
		{
			get { return m_SecurityModule; }
		}

		/// <summary>
		/// Gets the session module for this <see cref="T:WPContext"/>.
		/// </summary>
		/// <value>The session module.</value>
		public WPSessionModule Session
		{
			get { return m_SessionModule; }
		}

		internal WPPlatformSettings Settings
		{
			get { return m_Settings; }
		}

		//
		//	.ctor
		//

		internal WPContext(LogWriter log, WPPlatformSettings settings)
		{
			Constraints.NotNull(log, nameof(log));
			Constraints.NotNull(settings, nameof(settings));

			// Interlocked.Increment returns the new value, so the first context gets 1 and the
			// second 2; the log writer is then scoped as "#1", "#2" and so on, and every child log
			// created below hangs under that scope.
			m_id = Interlocked.Increment(ref ms_idCounter);
			m_Log = log = log["#" + m_id];
			// The context keeps the result of Clone, while Connection.Create below receives the
			// caller's settings object itself.
			m_Settings = settings.Clone();

			// create data object cache
			m_DataObjectCache = new DataObjectCache(log["DataObjectCache"]);

			// create custom action broker
			m_CustomActionBroker = new CustomActionBroker(log["CustomActionBroker"]);

			// create data object loader
			m_Objects = new WPObjectCollection(log, this);

			// create connection
			m_Connection = Connection.Create(log["Connection"], this, settings);

			// create client modules
			m_SessionModule = new WPSessionModule(log["Sessions"], this);
			// The modules receive this while construction is still under way; fields assigned
			// above, including the connection, object collection and session module, are already
			// set, but m_Modules stays empty until RegisterModules runs.
			m_Core = new CoreModule(log["Core"], this);
			m_SecurityModule = new SecurityModule(log["Security"], this);

			// The Softphone and Wallboard parts of the session module are registered as modules of
			// their own; a repeated ModuleName makes Dictionary.Add throw and aborts construction.
			RegisterModules(
				m_Core,
				m_SessionModule,
				m_SessionModule.Softphone,
				m_SessionModule.Wallboard,
				m_SecurityModule);
		}

		~WPContext()
		{
			// From the finalizer only the disposed flag is set; managed members are left alone
			// because they may already have been finalized.
			Dispose(false);
		}

		//
		//	public methods
		//

		public void Dispose()
		{
			m_Log.Verbose($"{nameof(Dispose)}()");
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Returns an instance of <see cref="T:WPObject"/> matching the specified ID.
		/// </summary>
		/// <param name="id">The LanbeNo-based ID.</param>
		/// <returns>An instance of <see cref="T:WPObject"/>.</returns>
		public T GetObject<T>(string id) where T : WPObject
		{
			Constraints.NotNullOrEmpty(id, nameof(id));

			// The predicate compares ObjectId with id by ordinal string equality; T only narrows
			// the type of the result.
			return m_Objects.Get<T>(p => p.ObjectId == id);
		}

		public bool ServerSupportsDataObject(string name, int version = 1)
		{
			// All three ServerSupports methods return false and log at Info when there is no
			// current session; otherwise they check the matching enabled list of the session for
			// the name at the given version, which defaults to 1.
			var session = this.Session.Current;
			if (session == null)
			{
				m_Log.Info($"{nameof(ServerSupportsDataObject)}: Session.Current is null, unable to check for {name}/{version}");
				return false;
			}

			return session.EnabledDataObjects.Contains(name, version);
		}

		public bool ServerSupportsModule(string name, int version = 1)
		{
			var session = this.Session.Current;
			if (session == null)
			{
				m_Log.Info($"{nameof(ServerSupportsModule)}: Session.Current is null, unable to check for {name}/{version}");
				return false;
			}

			return session.EnabledModules.Contains(name, version);
		}

		public bool ServerSupportsObject(string name, int version = 1)
		{
			var session = this.Session.Current;
			if (session == null)
			{
				m_Log.Info($"{nameof(ServerSupportsObject)}: Session.Current is null, unable to check for {name}/{version}");
				return false;
			}

			return session.EnabledObjects.Contains(name, version);
		}

		public void SetObjectCreatedHandler<T>(WPObjectCreatedDelegate<T> handler)
			where T : WPObject
		{
			Constraints.NotNull(handler, nameof(handler));

			if (m_Log.IsVerboseEnabled)
				m_Log.Verbose($"{nameof(SetObjectCreatedHandler)}<{typeof(T).Name}>({handler})");

			// Any earlier handler for T is dropped first, so registering again replaces it instead
			// of making Dictionary.Add throw.
			m_Handlers.Remove(typeof(T));
			if (handler != null)
				m_Handlers.Add(typeof(T), new ObjectCreatedHandler<T>(handler));
		}

		internal void AuditRequest<T>(WPRequest<T> request, SendResult<T> result, object caller, string callerName) where T : WPResponse
		{
			// Copying the event to a local lets the null check and the call see the same
			// subscriber list even if another thread unsubscribes in between.
			EventHandler<WPContextErrorEventArgs> eh = ContextError;
			if (eh == null)
				return;

			// A result equal to true raises nothing, and an ObjectNotFound from a
			// DataSearchRequest is not reported either.
			if (result.Result == true)
				return;

			if (result.Result.Code == ErrorCode.ObjectNotFound && request is DataSearchRequest)
				return;

			// A throwing subscriber is logged and swallowed, so the exception does not reach the
			// code that called the audit.
			try
			{
				eh(this, new WPContextErrorEventArgs(WPContextErrorClass.RequestFailure, request, result.Result, caller, callerName));
			}
			catch (Exception ex)
			{
				m_Log.Error("AuditRequest: unhandled exception when generating ContextError event", ex);
			}
		}

		internal void AuditSimpleMessage(SimpleMessageNotification message, SimpleMessageSeverity severity)
		{
			EventHandler<WPContextErrorEventArgs> eh = ContextError;
			if (eh == null)
				return;

			// Debug, Diagnostics and Statistics messages are never raised, and severities not
			// named in this switch fall out of it without being raised.
			switch (severity)
			{
				case SimpleMessageSeverity.Debug:
				case SimpleMessageSeverity.Diagnostics:
				case SimpleMessageSeverity.Statistics:
					return;

				case SimpleMessageSeverity.Normal:
				case SimpleMessageSeverity.Warning:
				case SimpleMessageSeverity.Error:
					try
					{
						eh(this, new WPContextErrorEventArgs(message, severity));
					}
					catch (Exception ex)
					{
						m_Log.Error("AuditSimpleMessage: unhandled exception when generating ContextError event", ex);
					}
					return;
			}
		}
		
		internal WPApp GetAppInfo()
		{
			Platform platform = Platform.Current;
			PlatformSettings settings = platform.Settings;

			string checksum = null;
			// ApplicationStream may be null, and then ChecksumMd5 stays null; otherwise the length
			// returned by ComputeHashMd5 decides how many buffer bytes become hex, and a length of
			// zero or less also leaves the checksum null.
			using (var stream = settings.ApplicationStream)
			{
				if (stream != null)
				{
					using (stream)
					{
						byte[] hash = new byte[100];
						int len = platform.Security.ComputeHashMd5(stream, hash, 0);
						if (len > 0)
							checksum = TextUtility.ToHexString(hash, 0, len, true);
					}
				}
			}

			// Name falls back to ApplicationName when ApplicationId is null, and UserAgent carries
			// the version that GetVersion reports for the WPSessionModule type.
			return new WPApp()
			{
				ChecksumMd5 = checksum,
				Name = settings.ApplicationId ?? settings.ApplicationName,
				UserAgent = "LanbenoPCL/" + platform.GetVersion(typeof(WPSessionModule)),
				Version = WPUtility.ToDataMemberString(settings.ApplicationVersion),
				VersionSuffix = settings.ApplicationVersionSuffix
			};
		}

		internal void ObjectCreated(WPObject obj)
		{
			// The lookup uses obj.GetType() while handlers are stored under typeof(T), so the cast
			// in ObjectCreatedHandler<T> only ever sees an object of exactly type T; objects of a
			// type with no handler are ignored.
			if (m_Handlers.TryGetValue(obj.GetType(), out ObjectCreatedHandler handler))
			{
				if (m_Log.IsVerboseEnabled)
					m_Log.Verbose($"invoking object handler for type: {obj.ObjectType}");

				handler.ObjectCreated(obj);
			}
		}

		[TODO( "cleanup" )]
		internal void NotificationReceived(WPNotification notification)
		{
			Constraints.NotNull(notification, "notification");

			// The first matching type test wins, so a notification type that derives from another
			// tested type must be tested above it; created, changed, clustered-change and removed
			// notifications go straight to the object collection, and removal builds a WPTarget
			// from type and id.
			if (notification is ObjectCreatedNotification createdNot)
				m_Objects.Add(createdNot);
			else if (notification is ObjectChangedNotification changedNot)
				m_Objects.Update(changedNot);
			else if (notification is ObjectClusteredChangeNotification clusterNot)
				m_Objects.Update(clusterNot);
			else if (notification is ObjectRemovedNotification removedNot)
				m_Objects.Remove(new WPTarget(removedNot.ObjectType, removedNot.ObjectId));
			else if (notification is SystemStatusNotification statusNot)
			{
				m_Log.Info("received system status: " + statusNot.Status);
				m_Core.ReceiveSystemStatusNotification(statusNot);
			}
			else if (notification is UpdateAvailableNotification updateNot)
				m_Core.InvokeUpdateAvailable(updateNot.AppInfo).Forget();
			else if (notification is SimpleMessageNotification msgNot)
			{
				// Auditing runs before the core module handles the message and applies the
				// severity filter of AuditSimpleMessage.
				AuditSimpleMessage(msgNot, msgNot.GetSeverity());
				m_Core.ReceiveSimpleMessageNotification(msgNot);
			}
			else if (notification is SPDtmfReceivedNotification dtmfNot)
			{
				// A DTMF notification without a target is dropped, and one whose call party is not
				// in the object collection is ignored.
				if (dtmfNot.Target == null)
					return;

				if (m_Objects.TryGetObject(dtmfNot.Target.ObjectId, out SPCallParty callParty))
					callParty.InvokeDtmfReceived(dtmfNot.Digit);
			}
			else if (notification is WPWallboardNotification wbNot)
				this.m_SessionModule.Wallboard.NotificationReceived(wbNot);
			else if (notification is PropertyBagChangedNotification propNot)
			{
				// The change is applied to the property bag of a known object found by id, and an
				// unknown id drops it; inside WPPropertyBag.Update a null value removes the key.
				if (m_Objects.TryGetObject(propNot.Target.ObjectId, out WPObject obj))
				{
					obj.PropertyBag.Update(propNot.Properties);
				}
			}
			else if (notification is DataObjectCreatedNotification dataObjectCreated)
			{
				// Each data object notification resolves its target and needs an
				// MDataObjectMonitor; a missing object, or an object of another type, is only
				// logged at Info.
				MDataObjectMonitor monitor = m_Objects.Resolve(dataObjectCreated.Target) as MDataObjectMonitor;
				if (monitor != null)
					monitor.ReceiveDataObjectCreated(dataObjectCreated);
				else
					m_Log.Info($"unable to locate DataObjectMonitor for DataObjectCreatedNotification: {dataObjectCreated.Target}");
			}
			else if (notification is DataObjectDeletedNotification dataObjectDeleted)
			{
				MDataObjectMonitor monitor = m_Objects.Resolve(dataObjectDeleted.Target) as MDataObjectMonitor;
				if (monitor != null)
					monitor.ReceiveDataObjectDeleted(dataObjectDeleted);
				else
					m_Log.Info($"unable to locate DataObjectMonitor for DataObjectDeletedNotification: {dataObjectDeleted.Target}");
			}
			else if (notification is DataObjectUpdatedNotification dataObjectUpdated)
			{
				MDataObjectMonitor monitor = m_Objects.Resolve(dataObjectUpdated.Target) as MDataObjectMonitor;
				if (monitor != null)
					monitor.ReceiveDataObjectUpdated(dataObjectUpdated);
				else
					m_Log.Info($"unable to locate DataObjectMonitor for DataObjectUpdatedNotification: {dataObjectUpdated.Target}");
			}
			else if (notification is DataObjectClusteredUpdateNotification dataObjectClusteredUpdated)
			{
				MDataObjectMonitor monitor = m_Objects.Resolve(dataObjectClusteredUpdated.Target) as MDataObjectMonitor;
				if (monitor != null)
					monitor.ReceiveDataObjectClusteredUpdate(dataObjectClusteredUpdated);
				else
					m_Log.Info($"unable to locate MDataObjectMonitor for DataObjectClusteredUpdateNotification: {dataObjectClusteredUpdated.Target}");
			}
			else if (notification is DataObjectClusteredDeleteNotification dataObjectClusteredDelete)
			{
				MDataObjectMonitor monitor = m_Objects.Resolve(dataObjectClusteredDelete.Target) as MDataObjectMonitor;
				if (monitor != null)
					monitor.ReceiveDataObjectClusteredDelete(dataObjectClusteredDelete);
				else
					m_Log.Info($"unable to locate MDataObjectMonitor for DataObjectClusteredDeleteNotification: {dataObjectClusteredDelete.Target}");
			}
			else
			{
				// Notifications of any other type are only logged, and only when debug logging is
				// on.
				if (m_Log.IsDebugEnabled)
					m_Log.Debug("unhandled (known) notification: " + notification.GetType().Name);
			}
		}

		private void Dispose(bool disposing)
		{
			if (m_disposed)
				return;

			// The flag is set before teardown, so a call made while disposal is under way returns
			// at once.
			m_disposed = true;
			if (disposing)
			{
				// The handler and module maps are cleared before the modules themselves are
				// disposed.
				m_Handlers.Clear();
				m_Modules.Clear();

				try
				{
					// The connection is passed first, then the session, security and core modules,
					// then the cache and the object collection.
					Utility.SafeDispose(
						m_Connection.AsDisposable(),
						m_SessionModule.AsDisposable(),
						m_SecurityModule.AsDisposable(),
						m_Core.AsDisposable(),

						m_DataObjectCache,
						m_Objects
					);
				}
				catch (AggregateException ex)
				{
					m_Log.Error("unhandled exception during WPContext dispose", ex);
					// After the summary line, each inner exception of the AggregateException is
					// logged with its index.
					for (int i = 0, toExclude = ex.InnerExceptions.Count; i < toExclude; i++)
						m_Log.Error($"  AggregateException.InnerExceptions[{i}]", ex.InnerExceptions[i]);
				}
				catch (Exception ex)
				{
					m_Log.Error("unhandled exception during WPContext dispose", ex);
				}

				// Dropping the subscribers means the disposed context no longer holds references
				// to them.
				ContextError = null;
			}
		}

		/// <summary>
		/// Registers each of the specified modules with this instance.
		/// </summary>
		/// <param name="modules">An array of <see cref="T:WPModule"/> instances.</param>
		private void RegisterModules(params WPModule[] modules)
		{
			for (int i = 0, toExclude = modules.Length; i < toExclude; i++)
			{
				WPModule module = modules[i];
				m_Modules.Add(module.ModuleName, module);
			}
		}
		
		//
		//	types
		//

		private abstract class ObjectCreatedHandler
		{
			protected ObjectCreatedHandler()
			{
			}

			public abstract void ObjectCreated(WPObject obj);
		}

		/// <summary>
		/// The non-generic base lets one dictionary hold handlers for many types; this subclass
		/// keeps the typed delegate and casts back to T when it is called.
		/// </summary>
		private sealed class ObjectCreatedHandler<T> : ObjectCreatedHandler
			where T : WPObject
		{
			private readonly WPObjectCreatedDelegate<T> m_Callback;

			public ObjectCreatedHandler(WPObjectCreatedDelegate<T> callback)
			{
				m_Callback = callback;
			}

			public override void ObjectCreated(WPObject obj)
			{
				m_Callback((T)obj);
			}
		}
	}
}
