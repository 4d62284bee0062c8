/*
 * Keeps a per-owner cache of activities and activity templates, loaded from the server context and
 * kept current by data-object monitor events, and runs a one-shot timer that refreshes activities
 * when the next one starts. OnStarting subscribes to the client context and starts
 * LoadDataObjectsAsync, which loads templates and then activities; each load replaces its list,
 * raises its loaded event and, for activities, reschedules the timer. The monitor handlers add,
 * update (delete then re-add) or remove single entries, keeping both lists sorted as the loads
 * left them. Each list is used as its own lock, and public readers get array snapshots. Clear and
 * Dispose empty both lists and dispose the entries.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;

using Welnolin;
using Welnolin.LanbeNo;
using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.DataObjects.Classes;

namespace LanbeNo.Ui.Services
{
    /// <summary>
    /// Generic only over the owner type; the owner must be a User for loading and adding to do
    /// anything, and an identity user for date tracking and the refresh timer.
    /// </summary>
    public sealed class ActivityService<TParent> : ServiceBase<TParent>, IActivityService
        where TParent : class
    {
        #region Fields

        /// <summary>
        /// One-shot timer, created with period Timeout.Infinite, that fires when the earliest
        /// future activity begins; it is replaced on every reschedule and set to null when stopped.
        /// </summary>
        private Timer _autoRefreshActivitiesTimer;

        /// <summary>
        /// Kept sorted by DisplayName, both by the bulk load and by the sorted insert in
        /// AddActivityTemplate; the list object itself is the lock for every access.
        /// </summary>
        private readonly List<IActivityTemplate> _activityTemplates = new List<IActivityTemplate>();
        /// <summary>
        /// Kept sorted by From, ascending, so the first entry that is not yet past is the next one
        /// to start; the list object itself is the lock for every access.
        /// </summary>
        private readonly List<IActivity> _activities = new List<IActivity>();
        private bool _disposed;

        #endregion

        public ActivityService(TParent owner)
            : base(Welnolin.Platform.Current.GetLogWriter("ContentService")["ActivityService"])
        {
            // Owner decides whose activities are queried and which user new Activity objects are
            // bound to.
            Owner = owner;
        }

        #region IActivityService support

        public bool SupportsCallProfiles
        {
            get
            {
                // Both conditions must hold: the current user allows call profiles and the server
                // supports the call-profile activity object; any null along either chain makes the
                // comparison with true yield false.
                return ClientService.ClientContext?.CurrentUser?.CallProfileService.AllowCallProfiles == true && ClientService.ClientContext.Context?.ServerSupportsDataObject("activity", DataObjectBusinessTypes.CallProfile) == true;
            }
        }

        #endregion

        public IEnumerable<IActivity> Activities
        {
            get
            {
                lock (_activities)
                {
                    // Returns a copy taken under the lock, so callers can enumerate while monitor
                    // events or loads change the list.
                    return _activities.ToArray();
                }
            }
        }

        public IEnumerable<IActivityTemplate> ActivityTemplates
        {
            get
            {
                lock (_activityTemplates)
                {
                    // Same snapshot rule as Activities: the array is a copy and later changes to
                    // the list do not show in it.
                    return _activityTemplates.ToArray();
                }
            }
        }

        #region Events

        public event EventHandler<ActivitiesLoadedEventArgs> ActivitiesLoaded;
        public event EventHandler<ActivityTemplatesLoadedEventArgs> ActivityTemplatesLoaded;

        #endregion

        #region Service Methods

        protected override void OnStarting()
        {
            var instance = ClientService.ClientContext;

            // Callback when we're either connected/disconnected
            instance.SetServiceStateChanged(this);

            // Only an identity user follows date changes; other owners load once at start and then
            // rely on monitor events.
            if (Owner is IUser { IsIdentityUser: true })
            {
                // Make sure that it's enough, listen to events so that we can proceed,
                // to only try loading for the most recent date, whenever ClientService
                // has updated its stored date.
                instance.PropertyChanged -= this.OnClientService_PropertyChanged;
                // Removing before adding means a second start does not leave two subscriptions,
                // which would load the data twice per date change.
                instance.PropertyChanged += this.OnClientService_PropertyChanged;
            }

            // Fire-and-forget so starting does not wait on server round trips; failures are logged
            // inside the load methods.
            LoadDataObjectsAsync().SuppressContextFlow().Forget();
        }

        private void OnClientService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Events without a sender or arguments are ignored.
            if (sender is null || e is null) { return; }

            // Only the date property triggers a reload; any other property change on the context
            // is ignored.
            if (e.PropertyName == "DateChangedProperty")
            {
                if (Log.IsDebugEnabled) { Log.Debug("OnDateChanged()"); }
                LoadDataObjectsAsync().SuppressContextFlow().Forget();
            }
        }

        /// <summary>
        /// Relies on _activities being sorted by From, so the first match is the earliest future
        /// activity. From is converted to local time to match DateTime.Now; an activity starting
        /// exactly now still counts as future.
        /// </summary>
        private IActivity FindFirstFutureActivity()
        {
            var now = DateTime.Now;
            lock (_activities)
            {
                // Lock is re-entered when called from RescheduleAutoRefreshActivityTimer, which
                // already holds it; Monitor locks allow this on the same thread.
                return _activities.FirstOrDefault(a => now <= a.From.ToLocalTime());
            }
        }

        /// <summary>
        /// Replaces any running timer with one due when the next activity starts; with no future
        /// activity the old timer is stopped and none is created.
        /// </summary>
        private void RescheduleAutoRefreshActivityTimer()
        {
            if (!(Owner is IUser { IsIdentityUser: true })) { return; }

            // Stopping first ensures at most one timer exists, even when no new one is created
            // below.
            this.StopAutoRefreshActivitiesTimer();

            lock (_activities)
            {
                var firstActivity = this.FindFirstFutureActivity();
                if (firstActivity is null) { return; }

                var now = DateTime.UtcNow;
                var later = firstActivity.From;
                // Milliseconds until the start, clamped to 0..int.MaxValue for the Int32 timer
                // overload. Example: From 90 seconds ahead gives 90000; From 30 days ahead is
                // 2,592,000,000 and is clamped to 2,147,483,647 (about 24.8 days), after which the
                // timer fires, refreshes and reschedules.
                var dueTime = Math.Max(0, Math.Min((later - now).TotalMilliseconds, int.MaxValue));

                // Period Timeout.Infinite makes the timer fire once;
                // RefreshActivityTimer_OnTimerElapsed schedules the next one.
                _autoRefreshActivitiesTimer = new Timer(
                    this.RefreshActivityTimer_OnTimerElapsed,
                    null,
                    Convert.ToInt32(dueTime),
                    Timeout.Infinite);
            }
        }

        /// <summary>
        /// Detaches the field before disposing, so code running afterwards sees no timer even if
        /// Dispose throws; errors are only logged.
        /// </summary>
        private void StopAutoRefreshActivitiesTimer()
        {
            try
            {
                if (Log.IsVerboseEnabled) { Log.Verbose("Stopping auto refresh activity timer.."); }
                var timer = _autoRefreshActivitiesTimer;
                _autoRefreshActivitiesTimer = null;

                timer?.Dispose();
            }
            catch (Exception e)
            {
                Log.Error("Failed to stop the old auto refresh activity timer", e);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. The refresh is started but not awaited, and the reschedule
        /// runs after the try block, so the timer keeps cycling even when starting the refresh
        /// throws.
        /// </summary>
        private void RefreshActivityTimer_OnTimerElapsed(object state)
        {
            try
            {
                if (Log.IsDebugEnabled) { Log.Verbose("Refresh activity timer elapsed.."); }
                // Refresh errors are caught and logged inside DoRefreshAllActivities, so nothing
                // is lost by not awaiting here.
                RefreshActivities().Forget();
            }
            catch (Exception e)
            {
                Log.Error("Failed processing RefreshActivityTimer_OnTimerElapsed", e);
            }

            this.RescheduleAutoRefreshActivityTimer();
        }

        private Task RefreshActivities()
        {
            // Moves the refresh off the timer callback thread onto the thread pool.
            return Task.Run(this.DoRefreshAllActivities);
        }

        /// <summary>
        /// Asks every cached activity to refresh itself, then raises ActivitiesLoaded with the
        /// snapshot count and no user.
        /// </summary>
        private void DoRefreshAllActivities()
        {
            try
            {
                if (Log.IsDebugEnabled) { Log.Debug("Refreshing activities"); }

                IActivity[] activities;

                lock (_activities)
                {
                    // Work is done on a snapshot so ForceRefresh calls do not run while the lock
                    // is held.
                    activities = _activities.ToArray();
                }

                foreach (var activity in activities)
                {
                    activity.ForceRefresh();
                }

                OnActivitiesLoaded(activities.Length, null);
            }
            catch (Exception e)
            {
                Log.Error("Failed to refresh activities items", e);
            }
        }

        /// <summary>
        /// The second load only starts after the first has finished, so the two queries run in
        /// sequence, templates first.
        /// </summary>
        private async Task LoadDataObjectsAsync()
        {
            // Load all activity and use templates, that the session user can see.
            await LoadActivityTemplatesAsync().SuppressContextFlow();
            await LoadActivitiesAsync().SuppressContextFlow();
        }

        protected override void OnStopping()
        {
            // Detaches the date handler attached in OnStarting, so stopped services no longer
            // reload on date changes.
            ClientService.ClientContext.PropertyChanged -= this.OnClientService_PropertyChanged;
            ClientService.ClientContext.SetServiceStateChanged(this);
        }

        /// <summary>
        /// Hooks create, delete and update handlers by the monitor's object class; monitors for any
        /// other class are ignored.
        /// </summary>
        public override void RegisterDataObjectMonitor(Welnolin.LanbeNo.Monitoring.MDataObjectMonitor dataMonitor)
        {
            switch (dataMonitor.ObjectClass)
            {
                case "activity":
                    dataMonitor.DataObjectCreated += this.OnDataObject_ActivityCreatedEvent;
                    dataMonitor.DataObjectDeleted += this.OnDataObject_ActivityDeletedEvent;
                    dataMonitor.DataObjectUpdated += this.OnDataObject_ActivityUpdatedEvent;
                    break;

                case "activity-template":
                    dataMonitor.DataObjectCreated += this.OnDataObject_ActivityTemplateCreatedEvent;
                    dataMonitor.DataObjectUpdated += this.OnDataObject_ActivityTemplateUpdatedEvent;
                    dataMonitor.DataObjectDeleted += this.OnDataObject_ActivityTemplateDeletedEvent;
                    break;
            }
        }

        /// <summary>
        /// Mirrors RegisterDataObjectMonitor, detaching the same handlers per object class.
        /// </summary>
        public override void UnregisterDataObjectMonitor(Welnolin.LanbeNo.Monitoring.MDataObjectMonitor dataMonitor)
        {
            switch (dataMonitor.ObjectClass)
            {
                case "activity":
                    dataMonitor.DataObjectCreated -= this.OnDataObject_ActivityCreatedEvent;
                    dataMonitor.DataObjectUpdated -= this.OnDataObject_ActivityUpdatedEvent;
                    dataMonitor.DataObjectDeleted -= this.OnDataObject_ActivityDeletedEvent;
                    break;

                case "activity-template":
                    dataMonitor.DataObjectCreated -= this.OnDataObject_ActivityTemplateCreatedEvent;
                    dataMonitor.DataObjectUpdated -= this.OnDataObject_ActivityTemplateUpdatedEvent;
                    dataMonitor.DataObjectDeleted -= this.OnDataObject_ActivityTemplateDeletedEvent;
                    break;
            }
        }


        /// <summary>
        /// Empties both lists and disposes their entries. Each list is copied and cleared under its
        /// lock, and disposal happens on the copy outside the lock; the two parts have separate try
        /// blocks, so a failure with activities still clears templates.
        /// </summary>
        public override void Clear()
        {
            IActivity[] activities;

            try
            {
                lock (_activities)
                {
                    activities = _activities.ToArray();
                    _activities.Clear();
                }

                foreach (var activity in activities)
                {
                    activity.Dispose();
                }
            }
            catch (Exception e)
            {
                Log.Error("Failed to clear old activities during logoff", e);
            }

            try
            {
                List<IActivityTemplate> activityTemplates = null;

                lock (_activityTemplates)
                {
                    // Copy taken before clearing, so the templates can still be disposed after the
                    // list is emptied.
                    activityTemplates = new List<IActivityTemplate>(_activityTemplates);
                    _activityTemplates.Clear();
                }

                if (activityTemplates.Any())
                {
                    foreach (var template in activityTemplates)
                    {
                        template.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Failed to clear old activity templates during logoff", e);
            }
        }

        #endregion

        #region DataObject management

        /// <summary>
        /// async void handler: everything is inside try, since an exception escaping an async void
        /// method cannot be caught by the caller.
        /// </summary>
        private async void OnDataObject_ActivityCreatedEvent(Welnolin.LanbeNo.Monitoring.MDataObjectMonitor objectMonitor, DataObject dataObject)
        {
            try
            {
                var activityDataObject = dataObject.AsActivity();

                // AddActivity returns false when the id is already cached or the owner is not a
                // User.
                var result = await AddActivity(activityDataObject);
                if (!result) // If already exist, we might get the creation event 2 times (if we create it)
                {
                    // Treats a duplicate create as an update: the cached entry is deleted and
                    // rebuilt from the new data object.
                    result = await UpdateActivity(activityDataObject);
                }

                if (result)
                {
                    var count = 0;
                    lock (_activities)
                    {
                        count = _activities.Count;
                    }
                    this.OnActivitiesLoaded(count);
                    // A new or changed activity may now be the earliest future one, so the timer
                    // due time is recomputed.
                    this.RescheduleAutoRefreshActivityTimer();
                }
            }
            catch (Exception e)
            {
                Log.Error($"Failed to process dataobject created event", e);
            }
        }

        /// <summary>
        /// Result of UpdateActivity is ignored here, so no ActivitiesLoaded event is raised and the
        /// timer is not rescheduled after an update.
        /// </summary>
        private async void OnDataObject_ActivityUpdatedEvent(Welnolin.LanbeNo.Monitoring.MDataObjectMonitor objectMonitor, DataObject dataObject)
        {
            try
            {
                await UpdateActivity(dataObject.AsActivity());
            }
            catch (Exception e)
            {
                Log.Error($"Failed to process dataobject updated event", e);
            }
        }

        private async void OnDataObject_ActivityDeletedEvent(Welnolin.LanbeNo.Monitoring.MDataObjectMonitor objectMonitor, DataObjectReference dataObject)
        {
            try
            {
                // Returns true when the list was empty, even though nothing was removed, so the
                // event and reschedule still run in that case.
                var result = await DeleteActivityWithId(dataObject.ObjectId);

                if (result)
                {
                    int count;
                    lock (_activities)
                    {
                        count = _activities.Count;
                    }
                    this.OnActivitiesLoaded(count);
                    this.RescheduleAutoRefreshActivityTimer();
                }
            }
            catch (Exception e)
            {
                Log.Error($"Failed to process dataobject deleted event", e);
            }
        }

        /// <summary>
        /// Same add-or-update flow as the activity created handler, applied to templates; success
        /// raises ActivityTemplatesLoaded with the new count.
        /// </summary>
        private async void OnDataObject_ActivityTemplateCreatedEvent(Welnolin.LanbeNo.Monitoring.MDataObjectMonitor objectMonitor, DataObject dataObject)
        {
            try
            {
                var newActivityTemplate = dataObject.AsActivityTemplate();

                var result = await AddActivityTemplate(newActivityTemplate);
                if (!result) // If already exist, we might get the creation event 2 times (if we create it)
                {
                    result = await UpdateActivityTemplate(newActivityTemplate);
                }

                if (result)
                {
                    var count = 0;
                    lock (_activityTemplates)
                    {
                        count = _activityTemplates.Count;
                    }
                    this.ActivityTemplatesLoaded?.Invoke(this, new ActivityTemplatesLoadedEventArgs { NumberOfActivityTemplatesLoaded = count });
                }
            }
            catch (Exception e)
            {
                Log.Error($"Error when processing {nameof(OnDataObject_ActivityTemplateCreatedEvent)} for {dataObject}", e);
            }
        }

        private async void OnDataObject_ActivityTemplateUpdatedEvent(Welnolin.LanbeNo.Monitoring.MDataObjectMonitor objectMonitor, DataObject dataObject)
        {
            try
            {
                // An update is delete then add; if the template was not cached, nothing is added
                // and no event is raised.
                var result = await UpdateActivityTemplate(dataObject.AsActivityTemplate());

                if (result)
                {
                    int count;
                    lock (_activityTemplates)
                    {
                        count = _activityTemplates.Count;
                    }

                    this.ActivityTemplatesLoaded?.Invoke(this, new ActivityTemplatesLoadedEventArgs { NumberOfActivityTemplatesLoaded = count });
                }
            }
            catch (Exception e)
            {
                Log.Error($"Error when processing {nameof(OnDataObject_ActivityTemplateUpdatedEvent)} for {dataObject}", e);
            }
        }

        private async void OnDataObject_ActivityTemplateDeletedEvent(Welnolin.LanbeNo.Monitoring.MDataObjectMonitor objectMonitor, DataObjectReference dataObject)
        {
            try
            {
                // Raises the loaded event only when this call actually removed and disposed the
                // template.
                var result = await DeleteActivityTemplateWithId(dataObject.ObjectId);

                if (result)
                {
                    int count;
                    lock (_activityTemplates)
                    {
                        count = _activityTemplates.Count;
                    }
                    this.ActivityTemplatesLoaded?.Invoke(this, new ActivityTemplatesLoadedEventArgs { NumberOfActivityTemplatesLoaded = count });
                }
            }
            catch (Exception e)
            {
                Log.Error($"Error when processing {nameof(OnDataObject_ActivityTemplateDeletedEvent)} for {dataObject}", e);
            }
        }
        #endregion


        /// <summary>
        /// Checked under the lock over the live list; true as soon as one activity is both active
        /// and marked as keeping the phone open.
        /// </summary>
        public bool IsActiveActivityOpen()
        {
            lock (_activities)
            {
                foreach (var activity in _activities)
                {
                    if (activity.IsActive && activity.OpenPhone)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Builds an activity data object and sends it to the server. The local list is left
        /// untouched; the new entry arrives through OnDataObject_ActivityCreatedEvent or a later
        /// load. Returns false when there is no context, the instance cannot be created, or the
        /// template is not cached.
        /// </summary>
        public async Task<bool> CreateActivityAsync(
            string activityTemplateObjectId,
            bool openPhone,
            bool untilFurtherNotice,
            bool nextWorkDay,
            DateTime @from,
            DateTime? to,
            string destinationOverride,
            string message,
            bool forFixedDevices,
            bool forMobileDevices,
            ICallProfile callProfile = null,
            IUser targetUser = null)
        {
            if (Log.IsVerboseEnabled)
            {
                Log.Verbose($"CreateActivityAsync('{activityTemplateObjectId}')");
                Log.Verbose($"  OpenPhone={openPhone}, Ufn={untilFurtherNotice}, Nwd={nextWorkDay}");
                Log.Verbose($"  From='{@from}' To='{to}'");
                Log.Verbose($"  Destination='{destinationOverride}'");
                Log.Verbose($"  Message='{message}'");
                Log.Verbose($"  TargetUser='{targetUser?.ObjectId ?? string.Empty}'");
            }

            var client = ClientService.ClientContext.Context;
            if (client is null) { return false; }

            // Only a concrete User has a data object to create in; any other IUser, or null, falls
            // back to the default context.
            UserDataObject user = targetUser is User clientUser ? clientUser.DataObject : null;

            var dataObject = user is not null
                            ? client.Core.CreateDataObjectInstance("activity", user)
                            : client.Core.CreateDataObjectInstance("activity", default(DataObjectContext));

            if (dataObject is null)
            {
                Log.Warn("Unable to create DataObject Instance.");
                return false;
            }

            var doActivity = dataObject.AsActivity();
            if (doActivity is null) { return false; }

            if (Log.IsVerboseEnabled) { Log.Verbose($"  ObjectId is '{doActivity.ObjectId}'."); }
            // The template is looked up in the cached list, so LoadActivityTemplatesAsync or a
            // template create event must have added it first.
            var template = GetActivityTemplateDOWithObjectId(activityTemplateObjectId);
            if (template is null)
            {
                Log.Error($"Unable to find the ActivityTemplateDataObject. Aborting creating Activity.");
                return false;
            }

            doActivity.ActivityTemplate = template;

            if (Log.IsVerboseEnabled) { Log.Verbose($"  Template '{activityTemplateObjectId}' = '{template.CommonName}'."); }

            // Set before the To field below, since next-work-day makes the data object work out
            // the end time itself.
            doActivity.ToNextWorkDay = nextWorkDay;
            // From is stored in UTC; a DateTime of Unspecified kind is treated as local by
            // ToUniversalTime.
            doActivity.FromDateTimeUtc = @from.ToUniversalTime();
            doActivity.Subject = message;

            if (untilFurtherNotice || nextWorkDay)
            {
                // Until further notice override to have no value in it, or at least not
                // with a unspecified value, which will cause the DataObject to throw an exception.
                // ToNextWorkDay automatically adjust the DateTimeUtc for the TO-field.
                doActivity.ToDateTimeUtc = null;
            }
            else
            {
                doActivity.ToDateTimeUtc = to?.ToUniversalTime();
            }

            // Open phone maps to Online presence, otherwise Busy.
            doActivity.Status = openPhone ? Welnolin.LanbeNo.Presence.PresenceStatus.Online : Welnolin.LanbeNo.Presence.PresenceStatus.Busy;

            // Both flags give All, mobile alone gives Mobile, and every other case, including
            // neither flag, gives Fixed.
            doActivity.DeviceForwardingClass = forMobileDevices && forFixedDevices ? DeviceClassForwardingKind.All :
                                               forMobileDevices                    ? DeviceClassForwardingKind.Mobile : 
                                                                                     DeviceClassForwardingKind.Fixed;

            // Blank or whitespace-only overrides keep the template's redirect number.
            if (!string.IsNullOrWhiteSpace(destinationOverride))
            {
                doActivity.RedirectNumber = destinationOverride;
            }

            // Only a concrete CallProfile carries a data object; any other ICallProfile is
            // ignored.
            if (callProfile is CallProfile cp)
            {
                doActivity.CallProfile = cp.DataObject;
            }

            var output = await client.Core.CreateDataObjectAsync(doActivity).ConfigureAwait(false);

            Log.Info($"Creation returns '{output.Code}', '{output.DetailedText}'.");

            // Only an exact Success code counts; every other code is logged above and reported as
            // false.
            return output.Code == Welnolin.ErrorCode.Success;
        }

        #region LoadObjects

        /// <summary>
        /// Replaces the activity cache with the owner's activities sorted by From. Returns false
        /// without touching the list when there is no context, the owner is not a User, it has no
        /// data object, or the query throws.
        /// </summary>
        public async Task<bool> LoadActivitiesAsync()
        {
            var client = ClientService.ClientContext.Context;
            if (client is null)
            {
                Log.Warn("Attempted to call LoadActivitiesAsync while not having any active WPContext.");
                return false;
            }

            var activities = new List<IActivity>();
            // The activities list is created before this check but only used once the owner is
            // known to be a User.
            if (!(Owner is User userToQuery)) { return false; }
            if (userToQuery.DataObject is not {} userDataObject)
            {
                Log.Warn("The specified user does not have any userDataObject");
                return false;
            }

            Log.Info($"Loading Flexi Activities for user with objectId: '{userToQuery.ObjectId}'.");

            try
            {
                var queryValue = await client.Core.QueryDataObjectsAsync("activity", userDataObject).ConfigureAwait(false);
                if (queryValue.Result)
                {
                    // When ToString returns null, the current user's name is logged instead.
                    Log.Info($"  Loading {queryValue.Value.Count} activities for '{userToQuery.ToString() ?? ClientService.ClientContext.CurrentUser?.ToString()}'");

                    var unsorted = new List<IActivity>();
                    foreach (var dataObject in queryValue.Value)
                    {
                        try
                        {
                            // Entries that are null or not activities are skipped; an entry that
                            // fails to build is logged and skipped, so one bad object does not
                            // stop the load.
                            if (dataObject?.AsActivity() is not { } activityDO) { continue; }

                            var activity = new Activity(activityDO, userToQuery);
                            await activity.InitializeAsync();
                            unsorted.Add(activity);
                        }
                        catch (Exception e)
                        {
                            Log.Error("Failed to iterate user activities", e);
                        }
                    }

                    // OrderBy is stable, so activities with equal From keep their query order.
                    activities = unsorted.OrderBy(o => o.From).ToList();
                }
                else
                {
                    // A failed query still falls through: the list is replaced with an empty one,
                    // the event reports 0 and the method returns true.
                    Log.Error($"Failed to query activities, [{queryValue.Result.Code}] {queryValue.Result.DetailedText}.");
                }
            }
            catch (Exception e)
            {
                Log.Error("Error when loading activities", e);
                return false;
            }

            lock (_activities)
            {
                _activities.Clear();
                _activities.AddRange(activities);
            }

            // Raised before the timer is rescheduled and carries the queried user, unlike the
            // monitor-driven events, which pass none.
            OnActivitiesLoaded(activities.Count, userToQuery);

            if (!activities.Any())
            {
                Log.Warn("Not a single activity returned.");
            }
            else
            {
                Log.Info($"{activities.Count} Activities loaded for '{userToQuery}'.");
            }

            // With an empty list this only stops the old timer.
            this.RescheduleAutoRefreshActivityTimer();
            return true;
        }
        /// <summary>
        /// Replaces the template cache with the owner's templates sorted by DisplayName. With no
        /// context the cache is emptied and true is returned; an owner that is not a User or an
        /// exception returns false and leaves the list unchanged.
        /// </summary>
        public async Task<bool> LoadActivityTemplatesAsync()
        {
            Log.Info("Loading Flexi Activity Templates by querying data objects of type 'activity-template'.");

            var templates = new List<IActivityTemplate>();
            var client = ClientService.ClientContext.Context;
            if (client is not null)
            {
                try
                {
                    if (Owner is not User userToQuery) { return false; }

                    var userReference = client.Core.CreateDataObjectReference("user", userToQuery.ObjectId);

                    // Templates are queried from the owner's point of view, so the server returns
                    // those visible to that user.
                    var queryValue = await client.Core.QueryDataObjectsAsync("activity-template", DataObjectContext.WithPointOfView(userReference)).ConfigureAwait(false);
                    if (queryValue.Result)
                    {
                        if (Log.IsVerboseEnabled)
                        {
                            Log.Verbose($"  Loading {queryValue.Value.Count} ActivityTemplates.");
                        }

                        var unsorted = new List<IActivityTemplate>();
                        foreach (var activityTemplateDo in queryValue.Value)
                        {
                            // Entries that are null or not activity templates are skipped; unlike
                            // the activity load, an exception from CreateAsync ends the whole
                            // load.
                            if(activityTemplateDo?.AsActivityTemplate() is ActivityTemplateDataObject activityTemplate)
                            {
                                unsorted.Add(await ActivityTemplate.CreateAsync(activityTemplate));
                            }
                        }

                        templates = unsorted.OrderBy(o => o.DisplayName).ToList();
                    }
                    else
                    {
                        Log.Error($"Failed to query activity templates, [{queryValue.Result.Code}] {queryValue.Result.DetailedText}");
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Error when loading activity templates", e);
                    return false;
                }
            }

            lock (_activityTemplates)
            {
                _activityTemplates.Clear();
                _activityTemplates.AddRange(templates);
            }

            // Copied to a local so the null check and the call see the same delegate.
            var handler = ActivityTemplatesLoaded;
            if (handler != null)
            {
                var args = new ActivityTemplatesLoadedEventArgs { NumberOfActivityTemplatesLoaded = templates.Count };

                handler(this, args);
            }

            if (!templates.Any())
            {
                Log.Warn("Not a single activity template returned.");
            }
            else
            {
                Log.Info($"{templates.Count} templates have been loaded..");
            }

            return true;
        }
        #endregion


        /// <summary>
        /// Linear scan over a snapshot; returns the first template with a matching PABX code, or
        /// null when none matches.
        /// </summary>
        public Task<IActivityTemplate> LoadActivityTemplateAsync(int pabxCode)
        {
            return Task.Run(() =>
            {
                foreach (var activityTemplate in this.ActivityTemplates)
                {
                    if (activityTemplate.PabxCode == pabxCode)
                        return activityTemplate;
                }

                return null;
            });
        }

        #region Service Methods

        /// <summary>
        /// Returns null both when no template has the id and when the match is not a concrete
        /// ActivityTemplate.
        /// </summary>
        internal ActivityTemplate GetTemplateWithObjectId(string objectId)
        {
            IActivityTemplate[] templates;

            lock (_activityTemplates)
            {
                templates = _activityTemplates.ToArray();
            }

            foreach (var template in templates)
            {
                if (template.ObjectId == objectId)
                {
                    return template as ActivityTemplate;
                }
            }

            return null;
        }


        private ActivityTemplateDataObject GetActivityTemplateDOWithObjectId(string objectId)
        {
            return this.GetTemplateWithObjectId(objectId)?.ActivityTemplateDataObject;
        }


        /// <summary>
        /// Returns false when a template with the same id is already cached or the insert fails;
        /// the duplicate check and the insert take the lock separately.
        /// </summary>
        async private Task<bool> AddActivityTemplate(ActivityTemplateDataObject newActivityTemplateObject)
        {
            if (HasActivityTemplateWithId(newActivityTemplateObject.ObjectId))
            {
                return false;
            }

            var template = await ActivityTemplate.CreateAsync(newActivityTemplateObject);

            try
            {
                lock (_activityTemplates)
                {
                    int i = 0;
                    // Find where to insert the template in its sorted place
                    foreach (var otherTemplate in _activityTemplates)
                    {
                        // Stops at the first template whose name sorts after the new one, so names
                        // that compare equal keep their arrival order. Example: with names A, C,
                        // C, D and a new C, i ends at 3 and it goes before D.
                        if (string.Compare(otherTemplate.DisplayName, template.DisplayName) > 0)
                            break;

                        i++;
                    }

                    _activityTemplates.Insert(i, template);
                }
            }
            catch (Exception e)
            {
                Log.Error("Failed to insert new ActivityTemplate into list", e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Update is delete then add; if the delete fails the template is not added, so this
        /// returns false for ids not in the cache.
        /// </summary>
        async private Task<bool> UpdateActivityTemplate(ActivityTemplateDataObject templateObject)
        {
            var result = await DeleteActivityTemplateWithId(templateObject.ObjectId);
            if (result)
            {
                result = await AddActivityTemplate(templateObject);
            }
            return result;
        }

        private bool HasActivityTemplateWithId(string objectId)
        {
            lock (_activityTemplates)
            {
                var template = _activityTemplates.FirstOrDefault(t => t.ObjectId == objectId);
                return template is not null;
            }
        }

        /// <summary>
        /// Finding and removing take the lock separately; Remove returns false if another thread
        /// removed the template in between, so only the caller that really removed it disposes it.
        /// </summary>
        private Task<bool> DeleteActivityTemplateWithId(string objectId)
        {
            return Task.Run(() =>
            {
                IActivityTemplate template = null;
                lock (_activityTemplates)
                {
                    template = _activityTemplates.FirstOrDefault(t => t.ObjectId == objectId);
                }

                var result = false;
                if (template is not null)
                {
                    lock (_activityTemplates)
                    {
                        result = _activityTemplates.Remove(template);
                    }
                }
                
                if (result)
                {
                    template.Dispose();
                }
                
                return result;
            });
        }



        /// <summary>
        /// Inserts the new activity in From order. Returns false for a duplicate id or an owner
        /// that is not a User; InitializeAsync runs before the lock, so the lock is never held
        /// across an await.
        /// </summary>
        async private Task<bool> AddActivity(ActivityDataObject newActivityObject)
        {
            if (HasActivityWithId(newActivityObject.ObjectId))
            {
                return false;
            }

            if (!(Owner is User userOwner)) { return false; }

            var newActivity = new Activity(newActivityObject, userOwner);
            await newActivity.InitializeAsync();

            lock (_activities)
            {
                int i = 0;
                foreach (var activity in _activities)
                {
                    // Walks past every activity starting at or before the new one. Example: with
                    // From 9:00, 10:00, 10:00, 11:00 and a new 10:00, i ends at 3 and it goes
                    // before 11:00.
                    if (DateTime.Compare(newActivity.From, activity.From) < 0)
                        break;

                    ++i;
                }
                _activities.Insert(i, newActivity);
            }

            return true;
        }

        /// <summary>
        /// A failed delete skips the add; because DeleteActivityWithId returns true on an empty
        /// list, an update on an empty cache still adds the activity.
        /// </summary>
        async private Task<bool> UpdateActivity(ActivityDataObject activityObject)
        {
            var result = await DeleteActivityWithId(activityObject.ObjectId);
            if (result)
            {
                result = await AddActivity(activityObject);
            }

            return result;
        }

        /// <summary>
        /// Removes the first activity with the id and disposes it outside the lock. An empty list
        /// returns true with nothing removed; an id not found in a non-empty list returns false.
        /// </summary>
        private Task<bool> DeleteActivityWithId(string objectId)
        {
            return Task.Run(() =>
            {
                IActivity activityToDelete = null;

                lock (_activities)
                {
                    if (!_activities.Any())
                    {
                        return true;
                    }

                    foreach (var activity in _activities)
                    {
                        if (activity.ObjectId == objectId)
                        {
                            activityToDelete = activity;
                            // Breaking straight after Remove is what allows changing the list
                            // inside the foreach without the enumerator throwing.
                            _ = _activities.Remove(activity);
                            break;
                        }
                    }
                }


                if (activityToDelete is null)
                {
                    return false;
                }
                
                activityToDelete.Dispose();
                
                return true;
            });
        }

        /// <summary>
        /// Checks under the lock; AddActivity's later insert takes the lock again, so the check and
        /// the insert are not one step.
        /// </summary>
        private bool HasActivityWithId(string objectId)
        {
            lock (_activities)
            {
                foreach (var activity in _activities)
                {
                    if (activity.ObjectId == objectId)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        #endregion

        #region Handle events

        /// <summary>
        /// Exceptions thrown by subscribers are logged here, so they do not escape into the timer
        /// callback or the monitor handlers that call this.
        /// </summary>
        private void OnActivitiesLoaded(int count, IUser user = null)
        {
            try
            {
                var handler = ActivitiesLoaded;
                handler?.Invoke(this, new ActivitiesLoadedEventArgs(count, user));
            }
            catch (Exception e)
            {
                Log.Error("Failed to signal OnActivitiesLoaded event", e);
            }
        }

        #endregion

        #region IDisposable Support

        /// <summary>
        /// Finalizer path passes false, so only the base class cleanup runs; the managed lists and
        /// timer are not touched.
        /// </summary>
        ~ActivityService()
        {
            Dispose(false);
        }

        /// <summary>
        /// The managed branch drops all event subscribers, stops the timer before clearing so it is
        /// not left pointing at a disposed list, then disposes every cached activity and template.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_disposed) return;

            if (disposing)
            {
                this.ActivitiesLoaded = null;
                this.ActivityTemplatesLoaded = null;

                StopAutoRefreshActivitiesTimer();
                Clear();
            }

            _disposed = disposing;
            base.Dispose(disposing);
        }

        #endregion
    }
}
