/*
 * Keeps an in-memory list of buddies, each pairing a buddy data object with its resolved user, and
 * keeps it in step with the server. LoadBuddiesAsync clears the list and rebuilds it from a
 * "buddy" query when the service starts. After RegisterDataObjectMonitor, create and delete
 * notifications add or remove entries on the UI thread and raise BuddyAdded or BuddyRemoved.
 * Callers create or delete buddies on the server through CreateBuddyAsync and RemoveBuddyAsync,
 * and look up entries by user id. Every access to the list locks it, and readers iterate over an
 * array snapshot so the list can change meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Welnolin;
using Welnolin.LanbeNo;
using Welnolin.LanbeNo.DataObjects.Classes;
using Welnolin.LanbeNo.Monitoring;
using Prism.Events;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui.Services
{
	public sealed class BuddyService<TParent> : ServiceBase<TParent>, IBuddyService where TParent : class
	{
		/// <summary>
		/// Set only when Dispose runs with disposing true, so a second managed dispose returns
		/// early.
		/// </summary>
		bool _disposed;

		/// <summary>
		/// Create the BuddyService class.
		/// </summary>
		public BuddyService() : base(Platform.Current.GetLogWriter("User"))
		{
		}

		public event EventHandler<BuddyAddedEventArgs> BuddyAdded;
		public event EventHandler<BuddyRemovedEventArgs> BuddyRemoved;
		public event EventHandler<Infrastructure.Events.BuddiesLoadedEventArgs> BuddiesLoaded;

		/// <summary>
		/// Serves as both the storage and the lock object; every read and write in this class takes
		/// this lock.
		/// </summary>
		readonly List<IBuddy> _buddyList = new List<IBuddy>();
		/// <summary>
		/// Gets the list of buddies.
		/// </summary>
		public IEnumerable<IBuddy> Buddies
		{
			get
			{
				// Returns a copy taken under the lock, so callers can enumerate while handlers add
				// or remove entries.
				lock (_buddyList)
					return _buddyList.ToArray();
			}
		}

		#region MonitoringHandlers

		/// <summary>
		/// Registers the Buddy Data Object Monitor from the LanbeNo Client Service to monitor created, updated and deleted Buddy Data Objects.
		/// </summary>
		/// <param name="dataMonitor"></param>
		public override void RegisterDataObjectMonitor (MDataObjectMonitor dataMonitor)
		{
			if (Log.IsVerboseEnabled)
				Log.Verbose ($"RegisterDataObjectMonitor({dataMonitor})");

			// Detaching before attaching makes registration repeatable: calling it twice with the
			// same monitor still leaves one subscription per event, so each notification is
			// handled once.
			dataMonitor.DataObjectCreated -= OnBuddyObject_Created;
			dataMonitor.DataObjectDeleted -= OnBuddyObject_Deleted;
			dataMonitor.DataObjectUpdated -= OnBuddyObject_Updated;
			dataMonitor.DataObjectCreated += OnBuddyObject_Created;
			dataMonitor.DataObjectDeleted += OnBuddyObject_Deleted;
			dataMonitor.DataObjectUpdated += OnBuddyObject_Updated;
		}

		/// <summary>
		/// Unregisters the Buddy Data Object Monitor from the LanbeNo Client Service to monitor created, updated and deleted Buddy Data Objects.
		/// </summary>
		/// <param name="dataMonitor"></param>
		public override void UnregisterDataObjectMonitor (MDataObjectMonitor dataMonitor)
		{
			if (Log.IsVerboseEnabled)
				Log.Verbose ($"UnregisterDataObjectMonitor({dataMonitor})");

			dataMonitor.DataObjectCreated -= OnBuddyObject_Created;
			dataMonitor.DataObjectDeleted -= OnBuddyObject_Deleted;
			dataMonitor.DataObjectUpdated -= OnBuddyObject_Updated;
		}

		/// <summary>
		/// Resolves the buddy's user off the UI thread, then hands the list update to the UI
		/// thread. When the user is already known locally, userToAdd stays null and the UI-thread
		/// handler looks the user up again by the buddy's own user reference.
		/// </summary>
		async void OnBuddyObject_Created(MDataObjectMonitor arg1, Welnolin.LanbeNo.DataObjects.DataObject buddyDataObject)
		{
			Log.Info($"OnDataObjectBuddyCreatedEvent('{buddyDataObject.CommonName}')");

			var buddy = buddyDataObject.AsBuddy();
			// Objects that do not convert to a buddy are ignored and nothing is added.
			if (buddy == null)
				return;
			
			var existingUser = await ClientService.ClientContext.GetUserWithObjectId(buddy.User.ObjectId);
			UserDataObject userToAdd = null;

			if (existingUser == null)
			{
				if (Log.IsVerboseEnabled)
					Log.Verbose("There was no user object registered for this buddy, need resolve one..");

				// With ConfigureAwait(false) the rest may run on a pool thread; that is acceptable
				// because the list change is dispatched through RunOnUiThread below.
				var userDataObject = await buddy.User.ResolveAsync().ConfigureAwait(false);
				if (userDataObject == null)
				{
					if (Log.IsVerboseEnabled)
						Log.Verbose("Unable to resolve a user to match buddy " + buddy.ObjectId);
					
				}
				else
				{
					userToAdd = userDataObject.AsUser();
					if (Log.IsVerboseEnabled)
						Log.Verbose("User '" + userToAdd.ObjectId + "' resolved for buddy '" + buddy.ObjectId + "'");
				}
			}
			
			
			// Queued even when resolution failed; the handler then falls back to the buddy's user
			// reference and drops the buddy if no user is found.
			LanbeNoObject.RunOnUiThread(OnBuddyObject_CreatedHandler, arg1, userToAdd, buddy, nameof (OnBuddyObject_Created));
		}

		/// <summary>
		/// Looks up the local user by the resolved user's id when one was passed, otherwise by the
		/// buddy's user reference, then appends a new Buddy and raises BuddyAdded.
		/// </summary>
		async void OnBuddyObject_CreatedHandler(MDataObjectMonitor arg1, UserDataObject userToLoad, BuddyDataObject buddyToLoad)
		{
			var buddyDataObject = buddyToLoad;
			IUser existingUser = null;
			
			try
			{
				if(buddyToLoad == null)
					throw new ArgumentNullException(nameof(buddyToLoad));

				existingUser = userToLoad == null ? 
					await ClientService.ClientContext.GetUserWithObjectId(buddyDataObject.User.ObjectId) : 
					await ClientService.ClientContext.GetUserWithObjectId(userToLoad.ObjectId);
			}
			catch (Exception ex)
			{
				Log.Error("Error when retreiving user for buddy", ex);
			}

			// A buddy with no matching local user is not added; only a warning is logged.
			if (existingUser == null)
			{
				Log.Warn("Unable to find any existing user for userObjectId: " + userToLoad?.ObjectId + " or buddyUserObjectId: " + buddyToLoad?.User?.ObjectId);
				return;
			}

			try
			{
				var buddyToAdd = new Buddy(buddyDataObject, existingUser);

				lock (_buddyList)
					_buddyList.Add(buddyToAdd);

				Log.Info($"Loaded buddy {buddyDataObject.Extension} '{buddyDataObject.CommonName}'.");

				// Raised after the lock is released; an exception thrown by a subscriber is caught
				// and logged below.
				BuddyAdded?.Invoke(this, new BuddyAddedEventArgs(buddyToAdd));
			}
			catch (Exception ex)
			{
				Log.Error("Error when sending buddyAdded event", ex);
			}
		}
		
		/// <summary>
		/// Updates are only logged; the list and its entries are not changed.
		/// </summary>
		void OnBuddyObject_Updated(MDataObjectMonitor arg1, Welnolin.LanbeNo.DataObjects.DataObject buddyDataObject)
		{
			Log.Info($"OnDataObjectBuddyUpdatedEventHandler('{buddyDataObject.CommonName}')");
		}

		void OnBuddyObject_Deleted(MDataObjectMonitor arg1, Welnolin.LanbeNo.DataObjects.DataObjectReference arg2)
		{
			LanbeNoObject.RunOnUiThread(OnBuddyObject_DeletedHandler, arg1, arg2, nameof(OnBuddyObject_Deleted));
		}

		/// <summary>
		/// Works in two phases: find the entry by a case-insensitive id match on a snapshot, then
		/// remove it under the lock.
		/// </summary>
		void OnBuddyObject_DeletedHandler(MDataObjectMonitor arg1, Welnolin.LanbeNo.DataObjects.DataObjectReference objReference)
		{
			Log.Info("OnDataObjectBuddyDeletedEventHandler('" + objReference.ObjectId + "')");

			IBuddy buddyToRemove = null;
			var count = 0;
			var success = false;

			try
			{
				var enumerable = Buddies;
				foreach (var buddy in enumerable)
				{
					if (!string.Equals(buddy.ObjectId, objReference.ObjectId, StringComparison.InvariantCultureIgnoreCase))
						continue;

					buddyToRemove = buddy;
					break;
				}
			}
			catch (Exception ex)
			{
				Log.Error("Unable to iterate list of buddies", ex);
			}

			if (buddyToRemove != null)
			{
				try
				{
					lock (_buddyList)
					{
						// Remove returns false when another path, such as RemoveBuddyAsync or
						// Clear, took the entry out between the scan and the lock; then no event
						// is raised and a warning is logged.
						success = _buddyList.Remove(buddyToRemove);
						count = _buddyList.Count;
					}
				}
				catch (Exception ex)
				{
					Log.Error("Unable to remove buddy from list of buddies", ex);
				}
			}

			if (success)
			{
				// Disposed only once it is out of the list, so readers of Buddies no longer get
				// it.
				buddyToRemove.Dispose();

				Log.Info($"  Removed Buddy with id '{objReference.ObjectId}'. {count} Buddies remains in list.");

				BuddyRemoved?.Invoke(this, new BuddyRemovedEventArgs(buddyToRemove));
			}
			else
			{
				Log.Warn("Failed to remove buddy from list of buddies");
			}
		}

		/// <summary>
		/// Finds the first buddy whose user id matches exactly (case-sensitive, unlike the delete
		/// handler) and delegates to RemoveBuddyAsync with that buddy's own id; returns false when
		/// none matches.
		/// </summary>
		public async Task<bool> RemoveBuddyWithUserIdAsync(string userObjectId)
		{
			Buddy buddyToDelete = null;

			IEnumerable<IBuddy> enumerable;
			lock (_buddyList)
				enumerable = _buddyList.ToArray();

			foreach (var buddy in enumerable)
			{
				if (buddy.User.ObjectId != userObjectId)
					continue;

				// The cast holds because every entry this class adds is a Buddy.
				buddyToDelete = (Buddy) buddy;
				break;
			}

			if (buddyToDelete == null)
				return false;

			return await RemoveBuddyAsync(buddyToDelete.ObjectId).ConfigureAwait(true);
		}

		/// <summary>
		/// Returns true when no buddy has this id, treating it as already removed.
		/// </summary>
		public async Task<bool> RemoveBuddyAsync(string objectId)
		{

			Buddy flexiBuddy = null;
			BuddyDataObject buddyDataObject = null;

			IEnumerable<IBuddy> enumerable;
			lock (_buddyList)
				enumerable = _buddyList.ToArray();

			foreach (var buddy in enumerable)
			{
				if (buddy.ObjectId != objectId)
					continue;

				flexiBuddy = (Buddy)buddy;
				buddyDataObject = flexiBuddy.BuddyDataObject;
				break;
			}

			if (flexiBuddy == null)
				return true;

#pragma warning disable 4014
			// The server delete comes first; the local entry is removed only when it succeeds. If
			// the monitor's delete notification also arrives, both paths remove under the lock and
			// only the one whose Remove returns true raises BuddyRemoved, so the event fires once.
			if (await buddyDataObject.DeleteAsync().ConfigureAwait(true))
			{
				bool removedFromList;
				lock (_buddyList)
					removedFromList = _buddyList.Remove(flexiBuddy);

				if (removedFromList)
					BuddyRemoved?.Invoke(this, new BuddyRemovedEventArgs(flexiBuddy));

				return removedFromList;
			}
#pragma warning restore 4014

			// A failed server delete leaves the local list unchanged.
			return false;
		}

		/// <summary>
		/// Finds and returns the Buddy registered for the specified user, or null if there is none.
		/// </summary>
		/// <param name="userObjectId">The ObjectId of the user whose buddy to retrieve</param>
		/// <returns>IBuddy or null</returns>
		public IBuddy FindBuddyForUserId(string userObjectId)
		{
			IEnumerable<IBuddy> enumerable;
			lock (_buddyList)
				enumerable = _buddyList.ToArray();

			foreach (var buddy in enumerable)
			{
				// Returns the first match in list order.
				if (buddy.User.ObjectId == userObjectId)
					return buddy;
			}

			return null;
		}

		/// <summary>
		/// Checks if the list of Buddy Users contains a UserDataObject with the specified object id.
		/// </summary>
		public bool HasBuddyForUserId(string userObjectId)
		{
			IEnumerable<IBuddy> enumerable;
			lock (_buddyList)
				enumerable = _buddyList.ToArray();

			foreach (var buddy in enumerable)
			{
				// Uses the same exact, case-sensitive match as FindBuddyForUserId.
				if (buddy.User.ObjectId == userObjectId)
					return true;
			}

			return false;
		}

		#endregion

		/// <summary>
		/// 0 means no load is running, 1 means one is.
		/// </summary>
		int _loadBuddiesLimiter;

		/// <summary>
		/// Requests that Buddies are loaded from the client, clears and reloads the buddies from scratch.
		/// </summary>
		/// <returns></returns>
		public async Task LoadBuddiesAsync()
		{
			// Only the caller that swaps 0 to 1 loads. A concurrent caller returns at once without
			// waiting, so its task can finish before the list is filled.
			if (Interlocked.CompareExchange(ref _loadBuddiesLimiter, 1, 0) != 0) 
				return;

			try
			{
				await DoLoadBuddiesAsync().SuppressContextFlow();
			}
			catch (Exception ex)
			{
				Log.Error("Failed to load buddies", ex);
			}
			finally
			{
				// Reset in finally so a failed load does not block later loads.
				Interlocked.Exchange(ref _loadBuddiesLimiter, 0);
			}
		}

		async Task DoLoadBuddiesAsync()
		{
			// Cleared before the query, so Buddies is empty until the load repopulates it.
			lock (_buddyList)
				_buddyList.Clear();

			if (Log.IsVerboseEnabled)
				Log.Verbose("Loading Flexi Buddies by querying data objects of type 'buddy'.");

			var wpContext = ClientService.ClientContext.Context;
			if (wpContext == null)
			{
				Log.Warn("LoadFlexiBuddiesAsync was called while WPContext was null");
				return;
			}

			var queryOutput = await wpContext.Core.QueryDataObjectsAsync("buddy").ConfigureAwait(true);
			if (queryOutput.Result)
			{
				var buddyDataObjects = queryOutput.Value;
				var targets = new List<MonitorTarget>();
				// Buddies whose user is not known locally are skipped with a warning rather than
				// resolved.
				foreach (var dataObject in buddyDataObjects)
				{
					if (dataObject == null)
						continue;

					try
					{
						var buddyDataObject = dataObject.AsBuddy();
						var buddyExtension = buddyDataObject.Extension;
						var existingUser = await ClientService.ClientContext.GetUserWithObjectId(buddyDataObject.User.ObjectId);
						if (existingUser == null)
						{
							Log.Warn($"Failed to GetUserWithObjectId() when loading buddies: '{buddyDataObject.User.ObjectId}'");
							continue;
						}

						var buddy = new Buddy(buddyDataObject, existingUser);

						lock (_buddyList)
							_buddyList.Add(buddy);

						targets.Add(new MonitorTarget(new Uri("tel:" + buddyExtension)));

						Log.Info($"Loaded buddy {buddyExtension} '{buddyDataObject.CommonName}'.");
					}
					catch (NullReferenceException ex)
					{
						Log.Error("NullReference while trying to load buddy", ex);
					}
				}

				// Subscribers receive a snapshot of the rebuilt list.
				BuddiesLoaded?.Invoke(this, new Infrastructure.Events.BuddiesLoadedEventArgs(Buddies));
				Log.Info($"LoadFlexiBuddies() : Done loading {targets.Count} target(s).");
			}
			else
			{
				Log.Warn("Not a single buddy returned, " + queryOutput.Result.DetailedText + ".");
			}
		}

		/// <summary>
		/// Adds the specified DataObject as a Buddy.
		/// </summary>
		/// <param name="objectId">The id of the DataObject to add as a buddy.</param>
		/// <param name="userToAdd"></param>
		/// <returns><c>True</c> if successfully added.</returns>
		public async Task<bool> CreateBuddyAsync(string objectId, IUser userToAdd = null)
		{
			// objectId is treated as a user's object id, both for the duplicate check and for the
			// user lookup; returns false when that user is already a buddy.
			if (HasBuddyForUserId(objectId))
				return false;

			string userObjectId = null;
			// When no user is passed, it is looked up by objectId; if that fails, userObjectId
			// stays null and the method ends with the warning below.
			if (userToAdd == null)
			{
					userToAdd = await ClientService.ClientContext.GetUserWithObjectId(objectId);
					if (userToAdd != null)
					{
						if (Log.IsVerboseEnabled)
							Log.Verbose($"User is {userToAdd.Extension} '{userToAdd.Title}'.");
						userObjectId = userToAdd.ObjectId;
					}
			}
			else
			{
				userObjectId = userToAdd.ObjectId;
			}


			if (Log.IsVerboseEnabled)
				Log.Verbose($"Adding User '{userObjectId}' as a Buddy.");


			if (userObjectId != null)
			{
				try
				{
					var wpContext = ClientService.ClientContext.Context;
					if (wpContext == null)
						return false;

					var dataObject = wpContext.Core.CreateDataObjectInstance("buddy");
					if (dataObject == null)
					{
						Log.Error("Unable to create DataObject Instance of type buddy.");
						return false;
					}

					var buddyDataObject = dataObject.AsBuddy();
					if (buddyDataObject == null)
					{
						Log.Error("Unable to convert DataObject to Buddy.");
						return false;
					}

					if (Log.IsVerboseEnabled)
						Log.Verbose($"  ObjectId is '{buddyDataObject.ObjectId}'.");


					// The new buddy points at the user only by id.
					buddyDataObject.User = wpContext.Core.CreateDataObjectReference("user", userObjectId);

					// The local list is not changed here; OnBuddyObject_Created adds the entry
					// when a registered monitor reports the new object.
					var result = await wpContext.Core.CreateDataObjectAsync(buddyDataObject).ConfigureAwait(false);
					Log.Info($"Create Buddy from User '{userToAdd.Title}' ({userToAdd.Extension}) returns {result.Code}.");

					// True only for ErrorCode.Ok; any other code returns false without a warning.
					return result.Code == ErrorCode.Ok;
				}
				catch (Exception ex)
				{
					// An exception is logged and falls through to the warning and false.
					Log.Error($"Error when creating buddy from UserDataObject: '{objectId}'", ex);
				}
			}
			


			Log.Warn($"  Failed to find user with id '{userObjectId}'.");
			return false;
		}

		public override void Clear()
		{
			try
			{
				IEnumerable<IBuddy> enumerable;
				// Contents are taken out under the lock, but the buddies are disposed outside it.
				lock (_buddyList)
				{
					enumerable = _buddyList.ToArray();
					_buddyList.Clear();
				}

				if (enumerable.Any())
					foreach (var buddy in enumerable)
						buddy.Dispose();
			}
			catch (Exception ex)
			{
				Log.Error("Failed to clear old buddies during logoff", ex);
			}
		}

		protected override void OnStarting()
		{
			if (Log.IsVerboseEnabled)
				Log.Verbose("OnStarting()");

			// The load runs without being awaited, so the state change below is reported before
			// buddies are loaded.
			LoadBuddiesAsync().Forget();

			ClientService.ClientContext.SetServiceStateChanged(this);
		}

		protected override void OnStopping()
		{
			if (Log.IsVerboseEnabled)
				Log.Verbose("OnStopping()");

			ClientService.ClientContext.SetServiceStateChanged(this);
		}

		internal void OnBuddyGroupMonitorCreated(MTGroupMonitor groupMonitor)
		{
			// A null monitor is ignored.
			if (groupMonitor == null)
				return;

			var groupExtension = groupMonitor.Master.Extension;
			if (Log.IsVerboseEnabled)
				Log.Verbose("OnBuddyGroupMonitorCreated(" + groupExtension + ", " + groupMonitor.ObjectId + ").");

			IEnumerable<IBuddy> enumerable;
			lock (_buddyList)
				enumerable = _buddyList.ToArray();

			foreach (var buddy in enumerable)
			{
				if (buddy.User.Extension == groupExtension)
				{
					break;
				}
			}
		}

		/// <summary>
		/// Attaches the presence monitor to the first buddy whose user extension matches. The cast
		/// yields null when the user has no monitor, which the check handles.
		/// </summary>
		internal void OnBuddyPresenceMonitorCreated(string extension, MPresenceMonitor presenceMonitor)
		{
			if (Log.IsVerboseEnabled)
				Log.Verbose("OnBuddyPresenceMonitorCreated(" + extension + ", " + presenceMonitor.ObjectId + ").");

			IEnumerable<IBuddy> enumerable;
			lock (_buddyList)
				enumerable = _buddyList.ToArray();

			foreach (var buddy in enumerable)
			{
				if (buddy.User.Extension != extension)
					continue;

				var flexiBuddy = (DeviceMonitor)buddy.User.Monitor;
				if (flexiBuddy != null) 
					flexiBuddy.PresenceMonitor = presenceMonitor;
				break;
			}
		}


		#region internal

		/// <summary>
		/// Clears the BuddiesLoaded subscribers and disposes every listed buddy before the base
		/// class disposes.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (_disposed)
				return;

			if (disposing)
			{
				BuddiesLoaded = null;
				Clear();
			}

			_disposed = disposing;
			base.Dispose(disposing);
		}
		#endregion
	}
}
