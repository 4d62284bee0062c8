/*
 * Keeps a local collection of data objects of one object class and keeps it in step with server
 * notifications. The first non-empty ObjectClass assignment scopes the log and creates the
 * collection, so it must come before any attach or notification that uses the collection. When
 * State turns Online, objects of that class are pulled from the context cache. Later create,
 * update and delete notifications, single or clustered, change the collection and raise the
 * matching events. The master monitor's target data object gives the point of view used when
 * objects are built and when cache entries are looked up or invalidated.
 */
using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.DataObjects.Classes;
using Welnolin.LanbeNo.Schema.Monitoring;
using System;
using System.Collections.Generic;

namespace Welnolin.LanbeNo.Monitoring
{
	public sealed class MDataObjectMonitor : MMonitorBase<NullPermission>
	{
		public const string NAME = "MDataObjectMonitor";

		public event MDataObjectDelegate<DataObject> DataObjectCreated;
		public event MDataObjectDelegate<DataObjectReference> DataObjectDeleted;
		public event MDataObjectDelegate<DataObject> DataObjectUpdated;

		/// <summary>
		/// Stays null until ObjectClass first gets a non-empty value; only the single-delete
		/// handler checks for null.
		/// </summary>
		private DataObjectCollection m_Collection;
		private string m_objectClass;

		public string ObjectClass
		{
			get { return m_objectClass; }
			internal set
			{
				// Only the first non-empty assignment rescopes the log and builds the collection,
				// and a later class change keeps both. For example, with extension "ext" and value
				// "contact" the log becomes p_Log["ext/contact"], and with no extension it becomes
				// p_Log["contact"].
				if (String.IsNullOrEmpty(m_objectClass) && !String.IsNullOrEmpty(value))
				{
					var master = Master;
					var ext = master?.Extension;

					p_Log = (String.IsNullOrEmpty(ext) ? p_Log[value] : p_Log[ext + "/" + value]);

					m_Collection = new DataObjectCollection(p_Log["DataObjectCollection"], Context);
				}

				// Runs on every assignment, including empty or repeated values.
				SetPropertyEquatable(ref m_objectClass, value);
			}
		}

		#region MMonitorBase -- Virtual members

		public override string ObjectType => NAME;

		#endregion

		internal MDataObjectMonitor(LogWriter log, WPContext cx)
			: base(log, cx)
		{
		}

		#region Fetching & Attaching Data Objects

		/// <summary>
		/// Keeps only objects whose class equals the monitored class, so of three objects with one
		/// match only that one is passed on. Returns 0 without touching the collection when none
		/// match, and otherwise returns the collection's own Attach result.
		/// </summary>
		public int Attach(IEnumerable<DataObject> dataObjects)
		{
			Constraints.NotNull(dataObjects, nameof(dataObjects));

			p_Log.Verbose("Attach()");

			List<DataObject> filtered = new List<DataObject>();

			foreach (var dataObject in dataObjects)
			{
				if (dataObject.ObjectClass == m_objectClass)
					filtered.Add(dataObject);
			}

			if (filtered.Count == 0)
			{
				p_Log.Verbose("no data objects attached");
				return 0;
			}

			return m_Collection.Attach(filtered);
		}

		public IReadOnlyList<DataObject> GetDataObjects(string objectClass = null)
		{
			return m_Collection.GetAll(objectClass);
		}

		/// <summary>
		/// A mismatched class is not treated as an error here: the object is dropped, and the
		/// attempt is logged only when debug logging is on.
		/// </summary>
		internal void Attach(DataObject dataObject)
		{
			Constraints.NotNull(dataObject, nameof(dataObject));

			if (m_objectClass == dataObject.ObjectClass)
			{
				m_Collection.Attach(dataObject);
			}
			else if (p_Log.IsDebugEnabled)
			{
				p_Log.Debug($"attempt to attach {dataObject} to data object monitor which is monitoring {m_objectClass}");
			}
		}

		#endregion
		#region Receiving Data Object Notifications

		internal void ReceiveDataObjectCreated(DataObjectCreatedNotification notification)
		{
			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose($"ReceiveDataObjectCreated({notification})");

			// Passes isNew as true, so DataObjectCreated fires even if the collection already held
			// the object.
			ReceiveObject(notification.Object, false, true);
		}

		internal void ReceiveDataObjectClusteredDelete(DataObjectClusteredDeleteNotification notification)
		{
			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose($"ReceiveDataObjectClusteredDelete({notification})");

			// An empty class in the notification is taken to mean this monitor; a different class
			// is warned about and ignored.
			if (!String.IsNullOrEmpty(notification.ObjectClass) && m_objectClass != notification.ObjectClass)
			{
				p_Log.Warn($"received clustered delete for class '{notification.ObjectClass}' when monitoring '{m_objectClass}'");
				return;
			}

			// Targets are resolved from the local collection only, so ids this monitor never
			// attached are skipped.
			var dataObjects = GetDataObjects(notification.AllKnown, notification.IncludeObjectIds, notification.ExcludeObjectIds);

			if (p_Log.IsDebugEnabled)
				p_Log.Debug($"clustered delete of {dataObjects.Count} data objects");

			if (dataObjects.Count == 0)
				return;

			for (int i = 0, iC = dataObjects.Count; i < iC; ++i)
			{
				var dataObject = dataObjects[i];

				m_Collection.Remove(dataObject);

				// One DataObjectDeleted event is raised for each object removed.
				DataObjectDeleted?.Invoke(this, dataObject);
			}
		}

		internal void ReceiveDataObjectClusteredUpdate(DataObjectClusteredUpdateNotification notification)
		{
			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose($"ReceiveDataObjectClusteredUpdate({notification})");

			if (!String.IsNullOrEmpty(notification.ObjectClass) && m_objectClass != notification.ObjectClass)
			{
				p_Log.Warn($"received clustered update for class '{notification.ObjectClass}' when monitoring '{m_objectClass}'");
				return;
			}

			var dataObjects = GetDataObjects(notification.AllKnown, notification.IncludeObjectIds, notification.ExcludeObjectIds);

			if (p_Log.IsDebugEnabled)
				p_Log.Debug($"clustered update of {dataObjects.Count} data objects");

			if (dataObjects.Count == 0)
				return;

			var attrList = notification.GetAttributes();

			for (int i = 0, iC = dataObjects.Count; i < iC; ++i)
			{
				var dataObject = dataObjects[i];

				// DataObjectUpdated is raised only for objects whose UpdateAttributes call returns
				// true.
				if (dataObject.UpdateAttributes(attrList, true))
					DataObjectUpdated?.Invoke(this, dataObject);
			}
		}

		internal void ReceiveDataObjectDeleted(DataObjectDeletedNotification notification)
		{
			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose($"ReceiveDataObjectDeleted({notification})");

			// The notification carries no full object, so a lookup reference is built from class
			// and id alone.
			var reference = new DataObjectReference(Context, notification.ObjectClass, notification.ObjectId, null, default(DataObjectContext));

			if (m_Collection == null || !m_Collection.Remove(reference))
			{
				p_Log.Debug($"unknown data object was deleted: {reference}");
			}
			else
			{
				p_Log.Info($"data object was deleted: {reference}");
			}

			// The cache is invalidated and DataObjectDeleted is raised even when the object was
			// not in the collection, so listeners also hear of deletions they never saw attached.
			Context.DataObjectCache.Invalidate(notification.ObjectClass, notification.ObjectId, GetPointOfView());

			DataObjectDeleted?.Invoke(this, reference);
		}

		internal void ReceiveDataObjectUpdated(DataObjectUpdatedNotification notification)
		{
			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose($"ReceiveDataObjectUpdated({notification})");

			// The notification's Partial flag goes to both object creation and the collection's
			// Set; with isNew false, the Set result chooses between the created and updated
			// events.
			ReceiveObject(notification.Object, notification.Partial, false);
		}

		#endregion

		#region WPObject<NullPermission> -- Base Members

		/// <summary>
		/// Handlers are dropped and the collection cleared before the base dispose, so no further
		/// events reach subscribers.
		/// </summary>
		protected override void Dispose(Boolean disposing)
		{
			if (disposing)
			{
				DataObjectCreated = null;
				DataObjectDeleted = null;
				DataObjectUpdated = null;

				m_Collection?.Clear();
			}

			base.Dispose(disposing);
		}

		protected override void OnPropertyChanged(string propertyName)
		{
			// The cache is attached before the base raises the change, so State listeners already
			// see the cached objects.
			if ("State" == propertyName && MonitorState.Online == State)
			{
				AttachFromCache();
			}

			base.OnPropertyChanged(propertyName);
		}
		#endregion

		#region Miscellaneous Methods

		private void AttachFromCache()
		{
			p_Log.Verbose("AttachFromCache()");

			// Runs only when the class is known, the monitor is online and the collection is
			// empty, so a later Online transition with objects present does not reattach.
			if (!String.IsNullOrEmpty(m_objectClass) && MonitorState.Online == State && 0 == m_Collection.Count)
			{
				var dataObjects = Context.DataObjectCache.GetAll(m_objectClass, GetDataObjectContext().PointOfView);

				Attach(dataObjects);
			}
		}

		/// <summary>
		/// A target whose class is not "user" always becomes the point of view. A user target
		/// becomes the point of view only when the session's identity is known and has a different
		/// id. A missing target, a missing identity, or the session's own user all fall back to
		/// Default.
		/// </summary>
		private DataObjectContext GetDataObjectContext()
		{
			var pointOfView = GetPointOfView();

			if (pointOfView != null)
			{
				if ("user" != pointOfView.ObjectClass)
					return DataObjectContext.WithPointOfView(pointOfView);

				var identityUser = Context?.Session?.Current?.IdentityDataObject;

				if (identityUser != null && identityUser.ObjectId != pointOfView.ObjectId)
					return DataObjectContext.WithPointOfView(pointOfView);
			}

			return DataObjectContext.Default;
		}

		/// <summary>
		/// Starts from all known objects when allKnown is set, ignoring the include list; otherwise
		/// it starts from the included ids found in the collection. Excluded ids are then removed.
		/// </summary>
		private IReadOnlyList<DataObject> GetDataObjects(Boolean allKnown, IReadOnlyList<string> includeObjectIds, IReadOnlyList<string> excludeObjectIds)
		{
			var dataObjectList = new List<DataObject>();

			if (allKnown)
			{
				m_Collection.CopyTo(dataObjectList);
			}
			else if (includeObjectIds != null)
			{
				for (int i = 0, iC = includeObjectIds.Count; i < iC; ++i)
				{
					var dataObject = m_Collection[includeObjectIds[i]];

					if (dataObject != null)
						dataObjectList.Add(dataObject);
				}
			}

			if (excludeObjectIds != null)
			{
				// put tracks the current list length as entries are removed.
				int put = dataObjectList.Count;

				for (int i = 0, iC = excludeObjectIds.Count; i < iC; ++i)
				{
					var excludeObjectId = excludeObjectIds[i];

					for (int j = 0; j < put; ++j)
					{
						if (dataObjectList[j].ObjectId == excludeObjectId)
						{
							dataObjectList.RemoveAt(j);
							// Stepping i back rechecks the same excluded id, so every entry with
							// that id goes. For the list a, b, a with exclusion a, the first pass
							// removes index 0, the retry removes the remaining a, and a third pass
							// finds no match and moves on.
							--i;
							--put;
							break;
						}
					}
				}
			}

			return dataObjectList;
		}

		/// <summary>
		/// Null when there is no master monitor.
		/// </summary>
		private DataObjectReference GetPointOfView()
		{
			return Master?.TargetDataObject;
		}

		private void ReceiveObject(Dictionary<string, string[]> data, bool partial, bool isNew)
		{
			// A null result from CreateObject ends processing with no event.
			var dataObject = DataObject.CreateObject(Context, data, partial, GetDataObjectContext());

			if (dataObject == null)
				return;

			// A class mismatch is only warned about; the object is still stored and announced.
			if (dataObject.ObjectClass != m_objectClass)
                p_Log.Warn($"request to process data object {dataObject} in monitor for class {m_objectClass}");
            
			dataObject.IsMonitored = true;

			// isNew forces the created event; otherwise the collection's Set result decides
			// between created and updated.
			if (m_Collection.Set(dataObject, partial) || isNew)
			{
				DataObjectCreated?.Invoke(this, dataObject);
			}
			else
			{
				DataObjectUpdated?.Invoke(this, dataObject);
			}
		}
		#endregion
	}
}
