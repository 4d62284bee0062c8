/*
 * Keeps a sorted, lock-guarded in-memory list of activity buttons, read from the platform's
 * "activity-button" data objects, and raises ButtonsLoaded after each change to that list.
 * LoadButtonsAsync replaces the whole list from a query. CreateActivityButtonAsync and DeleteAsync
 * change the server and then update the list. Data object monitor events, once run on the UI
 * thread, add or remove single buttons by ObjectId. Starting the service begins a full load, and
 * Clear or Dispose empties the list and disposes the buttons in it.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

using LanbeNo.Ui.Infrastructure;

using Welnolin;
using Welnolin.LanbeNo;
using Welnolin.LanbeNo.Core;
using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.DataObjects.Classes;
using Welnolin.LanbeNo.Monitoring;

#endregion

namespace LanbeNo.Ui.Services
{
    public sealed class ActivityButtonService<TParent> : ServiceBase<TParent>, IActivityButtonService
    {
        /// <summary>
        /// Shared by callers, monitor handlers and async continuations, so every read or write of
        /// this list takes a lock on the list itself. It is kept sorted by Title,
        /// case-insensitively, in the current UI culture.
        /// </summary>
        private readonly List<IActivityButton> _buttons = new List<IActivityButton>();

        private bool _disposed;

        /// <summary>
        /// The logger passed to the base class becomes the Log used throughout this class.
        /// </summary>
        public ActivityButtonService(TParent owner) : base(Platform.Current.GetLogWriter("ContentService")["ActivityService"])
        {
            Owner = owner;
        }

        public event EventHandler ButtonsLoaded;

        public IEnumerable<IActivityButton> Buttons
        {
            get
            {
                lock (_buttons)
                {
                    // Returns a copy, so callers can enumerate it without holding the lock while
                    // other code changes the list.
                    return _buttons.ToArray();
                }
            }
        }

        /// <summary>
        /// Server errors and exceptions are never thrown to the caller. They come back as a result
        /// with StatusCode.NotInitialized and the error text, and success comes back as
        /// StatusCode.Success.
        /// </summary>
        public async Task<ILanbeNoAsyncResult> CreateActivityButtonAsync(string displayName,
            IActivityTemplate activityTemplate, ReturnTimeType returnTimeType, bool openPhone, int addMinutes,
            TimeSpan toDateTime, string redirectNumber, string subject, bool forFixedDevices, bool forMobileDevices,
            ICallProfile callProfile)
        {
            try
            {
                var wpContext = ClientService.ClientContext.Context;

                if (wpContext == null)
                {
                    return new LanbeNoAsyncResult(new LanbeNoResult(StatusCode.NotInitialized, "Not initialized"));
                }

                var activityButton = wpContext.Core.CreateDataObjectInstance("activity-button").AsActivityButton();

                // The interface is cast to the concrete ActivityTemplate to reach its data object.
                activityButton.ActivityTemplate = ((ActivityTemplate)activityTemplate).ActivityTemplateDataObject;
                activityButton.CommonName = displayName;

                // Only the chosen return mode sets its field. A value outside these four cases
                // sets none of them.
                switch (returnTimeType)
                {
                    case ReturnTimeType.AbsoluteTime:
                        // Only hours and minutes are kept, so 14:35:50 becomes 14:35:00, and any
                        // Days part is dropped.
                        activityButton.TimeOfDay = new TimeSpan(toDateTime.Hours, toDateTime.Minutes, 0);
                        break;
                    case ReturnTimeType.AddMinutes:
                        activityButton.AddMinutes = addMinutes;
                        break;
                    case ReturnTimeType.UntilFurtherNotice:
                        activityButton.UntilFurtherNotice = true;
                        break;
                    case ReturnTimeType.NextWorkingDay:
                        activityButton.ToNextWorkDay = true;
                        break;
                }

                activityButton.Status = openPhone
                    ? Welnolin.LanbeNo.Presence.PresenceStatus.Online
                    : Welnolin.LanbeNo.Presence.PresenceStatus.Away;
                // A blank or whitespace number leaves no redirect. "555123" becomes the URI
                // tel:555123.
                activityButton.RedirectNumber = string.IsNullOrWhiteSpace(redirectNumber)
                    ? null
                    : new Uri("tel:" + redirectNumber);
                activityButton.Subject = subject;

                // The case with both flags false falls through to Fixed. So (true,true) gives All,
                // (false,true) gives Mobile, and both (true,false) and (false,false) give Fixed.
                if (forFixedDevices && forMobileDevices)
                {
                    activityButton.DeviceForwardingClass = DeviceClassForwardingKind.All;
                }
                else if (forMobileDevices)
                {
                    activityButton.DeviceForwardingClass = DeviceClassForwardingKind.Mobile;
                }
                else
                {
                    activityButton.DeviceForwardingClass = DeviceClassForwardingKind.Fixed;
                }

                // A null profile, or one of another type, leaves the call profile unset.
                if (callProfile is CallProfile callProfileValue)
                {
                    activityButton.CallProfile = callProfileValue.DataObject;
                }

                var result = await wpContext.Core.CreateDataObjectAsync(activityButton).ConfigureAwait(false);

                if (result.Code == ErrorCode.NoError)
                {
                    // The reload is started but not awaited, so the caller gets Success before the
                    // list holds the new button. A monitor "created" event may also add it first,
                    // and LoadActivityButton skips an ObjectId it already has.
                    LoadButtonsAsync().Forget();
                    return new LanbeNoAsyncResult(new LanbeNoResult(StatusCode.Success, ""));
                }

                // A server-side failure is reported as NotInitialized with the server's detailed
                // text, not as a separate status.
                return new LanbeNoAsyncResult(new LanbeNoResult(StatusCode.NotInitialized, result.DetailedText));
            }
            catch (Exception ex)
            {
                Log.Error("Exception while creating activitybutton", ex);
                return
                    new LanbeNoAsyncResult(new LanbeNoResult(StatusCode.NotInitialized, ex.Message));
            }
        }

        /// <summary>
        ///     Reloads button collection, clears old buttons first and populates with all
        ///     found activity buttons.
        /// </summary>
        /// <returns>True if the buttons were reloaded, false if loading threw an exception.</returns>
        public async Task<bool> LoadButtonsAsync()
        {
            if (Log.IsVerboseEnabled)
            {
                Log.Verbose("Loading Flexi ActivityButtons by querying data objects of type 'activity-button'.");
            }

            // This stays empty when there is no client context or the query fails. In that case
            // the list below is emptied, ButtonsLoaded is raised and the method still returns
            // true.
            var buttons = new List<ActivityButton>();
            var wpContext = ClientService.ClientContext.Context;

            if (wpContext != null)
            {
                try
                {
                    var queryResultOutput = await wpContext.Core.QueryDataObjectsAsync("activity-button")
                        .ConfigureAwait(true);

                    // The query result is tested directly as a condition. When it tests false, the
                    // error is only logged.
                    if (queryResultOutput.Result)
                    {
                        var btns = new List<ActivityButton>();

                        foreach (var dataObject in queryResultOutput.Value)
                        {
                            // Null entries, and objects that do not yield an
                            // ActivityButtonDataObject, are skipped.
                            if (dataObject?.AsActivityButton() is ActivityButtonDataObject ActivityButtonDataObject)
                            {
                                btns.Add(new ActivityButton(ActivityButtonDataObject));

                                Log.Info("Loaded Button '" + ActivityButtonDataObject.CommonName + "'.");
                            }
                        }

                        // Sorts case-insensitively by Title in the current UI culture, so "beta",
                        // "Alpha" becomes "Alpha", "beta", in the same order LoadActivityButton
                        // keeps.
                        buttons = btns.OrderBy(x => x.Title, StringComparer.Create(CultureInfo.CurrentUICulture, true)).ToList();
                    }
                    else
                    {
                        Log.Error(string.Format(
                            "Failed to query activity buttons, [{0}] {1}.", 
                            queryResultOutput.Result.Code, queryResultOutput.Result.DetailedText));
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Error when loading activity buttons", ex);
                    // An exception returns before the list is touched, so the buttons loaded
                    // earlier stay in place.
                    return false;
                }
            }

            // The whole contents are replaced in one locked step, so readers see either the old
            // list or the new one.
            lock (_buttons)
            {
                _buttons.Clear();
                _buttons.AddRange(buttons);
            }

            InvokeButtonsLoaded();

            if (!buttons.Any())
            {
                Log.Warn("Not a single Activity Button returned.");
            }
            else
            {
                Log.Info($"{buttons.Count} activity buttons has been loaded..");
            }

            return true;
        }

        public async Task<bool> DeleteAsync(
            IActivityButton button)
        {
            // A button not in the list is rejected before any server call.
            if (!HasActivityButtonWithId(button.ObjectId))
            {
                return false;
            }

            // Only the concrete ActivityButton exposes the DataObject that is deleted on the
            // server.
            var internalButton = (ActivityButton)button;

            try
            {
                // With ConfigureAwait(true), the continuation, and so the list update and the
                // event, resumes on the captured context.
                var result = await internalButton.DataObject.DeleteAsync().ConfigureAwait(true);

                // When the result tests false, the user is shown the localized error and the local
                // list is left unchanged.
                if (!result)
                {
                    ClientService.ClientContext.NotificationService.Error(result.LocalizedText);
                    return false;
                }

                // The button is removed locally right away. When the monitor's deleted event
                // arrives later, UnloadButtonWithId finds no match and returns true.
                UnloadButtonWithId(button.ObjectId);
                InvokeButtonsLoaded();
                return true;
            }
            catch (Exception ex)
            {
                internalButton.DataObject.DeleteAsync();
                Log.Error("Failed to delete activitybutton", ex);
                return false;
            }
        }

        /// <summary>
        /// Unlike the other changes to the list, this does not raise ButtonsLoaded. Exceptions are
        /// logged and not rethrown.
        /// </summary>
        public override void Clear()
        {
            try
            {
                List<IActivityButton> oldButtons = null;

                lock (_buttons)
                {
                    if (_buttons.Any())
                    {
                        // The buttons are copied out under the lock and disposed after it is
                        // released, so Dispose code never runs while the lock is held.
                        oldButtons = new List<IActivityButton>(_buttons);
                        _buttons.Clear();
                    }
                }

                if (oldButtons != null)
                {
                    foreach (var button in oldButtons)
                    {
                        button.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Failed to clear old buttons during logoff", ex);
            }
        }

        /// <summary>
        /// These three handlers must match the ones removed in UnregisterDataObjectMonitor, or the
        /// monitor keeps references to this service.
        /// </summary>
        public override void RegisterDataObjectMonitor(MDataObjectMonitor dataMonitor)
        {
            dataMonitor.DataObjectCreated += OnActivityButton_Created;
            dataMonitor.DataObjectDeleted += OnActivityButton_Deleted;
            dataMonitor.DataObjectUpdated += OnActivityButton_Updated;
        }

        public override void UnregisterDataObjectMonitor(MDataObjectMonitor dataMonitor)
        {
            dataMonitor.DataObjectCreated -= OnActivityButton_Created;
            dataMonitor.DataObjectDeleted -= OnActivityButton_Deleted;
            dataMonitor.DataObjectUpdated -= OnActivityButton_Updated;
        }

        #region Base Class Overrides

        protected override void OnStarting()
        {
            // The load is not awaited, so the service state change is reported before any buttons
            // are present.
            LoadButtonsAsync().Forget();
            ClientService.ClientContext.SetServiceStateChanged(this);
        }

        protected override void OnStopping()
        {
            ClientService.ClientContext.SetServiceStateChanged(this);
        }

        #endregion

        #region DataObject Monitoring Handlers

        private void OnActivityButton_Created(MDataObjectMonitor arg1, DataObject arg2)
        {
            // Monitor events are moved to the UI thread, so list changes and ButtonsLoaded happen
            // there.
            LanbeNoObject.RunOnUiThread(OnActivityButton_CreatedEventHandler, arg1, arg2, nameof(OnActivityButton_Created));
        }

        private void OnActivityButton_CreatedEventHandler(MDataObjectMonitor arg1, DataObject dataObject)
        {
            // The monitor reports every object class, so only "activity-button" objects are acted
            // on.
            if (dataObject.ObjectClass == "activity-button")
            {
                LoadActivityButton(dataObject.AsActivityButton());
            }
        }

        private void OnActivityButton_Updated(MDataObjectMonitor arg1, DataObject arg2)
        {
            LanbeNoObject.RunOnUiThread(OnActivityButton_UpdatedEventHandler, arg1, arg2, nameof(OnActivityButton_Updated));
        }

        /// <summary>
        /// Updates are only logged. A button already in the list keeps the data it was built with.
        /// </summary>
        private void OnActivityButton_UpdatedEventHandler(MDataObjectMonitor arg1, DataObject arg2)
        {
            if (Log.IsVerboseEnabled)
            {
                Log.Verbose("OnDataObjectActivityButtonUpdatedEventHandler(" + arg2.ObjectId + ")");
            }
        }

        private void OnActivityButton_Deleted(MDataObjectMonitor arg1, DataObjectReference arg2)
        {
            LanbeNoObject.RunOnUiThread(OnActivityButton_DeletedEventHandler, arg1, arg2, nameof(OnActivityButton_Deleted));
        }

        private void OnActivityButton_DeletedEventHandler(MDataObjectMonitor arg1, DataObjectReference dataObject)
        {
            if (Log.IsVerboseEnabled)
            {
                Log.Verbose("OnDataObjectActivityButtonDeletedEventHandler(" + dataObject.ObjectId + ")");
            }

            if (dataObject.ObjectClass == "activity-button")
            {
                UnloadButtonWithId(dataObject.ObjectId);
            }
        }

        #endregion

        #region Internals

        private bool HasActivityButtonWithId(string objectId)
        {
            lock (_buttons)
            {
                // A linear scan with ordinal string equality on ObjectId, under the shared lock.
                foreach (var b in _buttons)
                {
                    if (b.ObjectId == objectId)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns false without any change when the ObjectId is already present, which avoids
        /// duplicates when the create path and a monitor event both add the same object.
        /// </summary>
        private bool LoadActivityButton(ActivityButtonDataObject newActivityButtonObject)
        {
            // The check and the insert below take the lock separately.
            if (HasActivityButtonWithId(newActivityButtonObject.ObjectId))
            {
                return false;
            }

            var button = new ActivityButton(newActivityButtonObject);

            lock (_buttons)
            {
                _buttons.Add(button);

                // The new button is appended and the whole list is sorted again, so the order
                // matches LoadButtonsAsync.
                var sortedButtons = _buttons.OrderBy(x => x.Title,
                    StringComparer.Create(CultureInfo.CurrentUICulture, true)).ToList();
                _buttons.Clear();
                _buttons.AddRange(sortedButtons);
            }

            InvokeButtonsLoaded();

            return true;
        }

        /// <summary>
        /// A null or empty id, and an id with no match, both return true, because there is nothing
        /// to remove. The event is raised only when a button is really removed.
        /// </summary>
        private bool UnloadButtonWithId(string objectId)
        {
            if (Log.IsVerboseEnabled)
            {
                Log.Verbose("Deleting activity button with id: " + objectId);
            }

            if (string.IsNullOrEmpty(objectId))
            {
                if (Log.IsVerboseEnabled)
                {
                    Log.Verbose("Did not need to delete the activity button since ObjectId : " + objectId + " is unknown");
                }
                return true;
            }

            IActivityButton button = null;

            lock (_buttons)
            {
                button = _buttons.FirstOrDefault(b => b.ObjectId == objectId);

                if (button == null)
                {
                    if (Log.IsVerboseEnabled)
                    {
                        Log.Verbose("Did not need to delete any activity button since nothing matched ObjectId: " + objectId);
                    }
                    return true;
                }

                _buttons.Remove(button);
            }

            if (button != null)
            {
                // The removed button is disposed outside the lock, and then subscribers are told
                // about the change.
                button.Dispose();
                InvokeButtonsLoaded();
                return true;
            }

            if (Log.IsVerboseEnabled)
            {
                Log.Verbose("Failed to remove activity button with id: " + objectId + " ");
            }

            return false;
        }

        /// <summary>
        /// Exceptions thrown by subscribers are logged and swallowed, so a faulty handler cannot
        /// undo or interrupt a list change that has already been made.
        /// </summary>
        private void InvokeButtonsLoaded()
        {
            try
            {
                if (ButtonsLoaded != null)
                {
                    ButtonsLoaded(this, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Failed when invoking buttons loaded event after modifying buttons collection", ex);
            }
        }

        #endregion

        #region Dispose

        protected override void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            // Subscribers are dropped before Clear, so disposing buttons raises nothing to outside
            // code.
            if (disposing)
            {
                ButtonsLoaded = null;

                Clear();
            }

            // A call with disposing false leaves _disposed false, so a later call with disposing
            // true still clears the buttons.
            _disposed = disposing;

            base.Dispose(disposing);
        }

        #endregion
    }
}
