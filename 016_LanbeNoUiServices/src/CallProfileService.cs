using Welnolin;
using Welnolin.LanbeNo;
using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.DataObjects.Classes;
using Welnolin.LanbeNo.Monitoring;
using Welnolin.LanbeNo.Softphone;
using Welnolin.LanbeNo.Telephony;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui.Services
{

    public sealed class CallProfileService<TParent> : ServiceBase<TParent>, ICallProfileService 
    {
        private bool _disposed;
        private readonly List<ICallProfile> _callProfiles = new List<ICallProfile>();
        private static readonly CallProfileComparer _callProfileCompare = new CallProfileComparer();
        private class CallProfileComparer : IComparer<ICallProfile>
        {
            public int Compare(ICallProfile x, ICallProfile y)
            {
                // Null on either side compares as equal. Otherwise names are compared
                // case-insensitively in the current culture, so for example "alpha" and "Alpha"
                // sort together.
                if (x == null && y == null) return 0;
                if (x == null) return 0;
                if (y == null) return 0;
                return String.Compare(x.DisplayName, y.DisplayName, StringComparison.CurrentCultureIgnoreCase);
            }
        }

        private SPLine _currentLine;
        private ICallProfile _selectedProfile;
        private ICallProfile _overriddenFixedProfile;

        private bool _allowsAnonymousMakeCalls = true;
        private bool _allowsImpersonatedMakeCalls = true;
        private bool _allowsCallProfiles = true;

        /// <summary>
        /// The id of the fixed callprofile to overridden when <see cref="SetOverriddenFixedProfile"/>
        /// was called before any profiles has been loaded.
        /// </summary>
        private string _overriddenProfileIdAwaitingActivation;

        /// <summary>
        /// Initializes a new instance of a <see cref="CallProfileService{TParent}"/>.
        /// </summary>
        public CallProfileService(TParent owner) : base(Platform.Current.GetLogWriter("Calls"))
        {
            Owner = owner;
        }

        /// <summary>
        /// Gets a collection of all the known/available <see cref="ICallProfile"/>s.
        /// </summary>
        public IEnumerable<ICallProfile> CallProfiles
        {
            get
            {
                lock(_callProfiles)
                {
                    // A copy is returned so callers can enumerate it while the list is being
                    // changed.
                    return _callProfiles.ToArray();
                }
            }
        }

        /// <summary>
        /// Overrides the users fixed callprofile with the one represented by the specified <paramref name="profileId"/>.
        /// </summary>
        /// <param name="profileId">The id of the profiled to override the current fixed callprofile with.</param>
        /// <param name="source">The source of the call profile.</param>
        public void SetOverriddenFixedProfile(string profileId, CallProfileSource? source = null)
        {
            ICallProfile toOverride = null;
            var sourceKind = source.GetValueOrDefault();
            // A missing source becomes the enum's default value, so a call without a source
            // behaves like a Fixed source: the override is cleared and no pending id is kept.
            var canOverride = sourceKind != default(CallProfileSource) && sourceKind != CallProfileSource.Fixed;

            lock (_callProfiles)
            {
                if (canOverride)
                {
                    toOverride = _callProfiles.FirstOrDefault(c => c.ObjectId == profileId);
                    // If the id is not in the current list yet (for example before the first
                    // load), it is kept so that LoadCallProfilesAsync can apply it after the
                    // profiles arrive. If the profile is found, any pending id is dropped.
                    _overriddenProfileIdAwaitingActivation = toOverride == null ? profileId : null;
                }
                else
                {
                    _overriddenProfileIdAwaitingActivation = null;
                }
            }

            // set the overriden profile to either match the provided id, or set it to null if no matching callprofile was found.
            OverriddenFixedProfile = toOverride;
        }

        /// <summary>
        /// Gets or sets the CallProfile overriding the standard fixed callprofile of the user.
        /// </summary>
        public ICallProfile OverriddenFixedProfile
        {
            get => _overriddenFixedProfile;
            set
            {
                // Null is accepted and clears the override. A non-null profile that is not the
                // same instance as one in the list is ignored without any notice.
                if (value != null && !HasCallProfile(value)) return;
                if (_overriddenFixedProfile != value)
                {
                    _overriddenFixedProfile = value;
                    OnPropertyChanged();
                    // The event carries both values, the current selection and the new override,
                    // so listeners always see the full pair.
                    CallProfileSelectionChanged?.Invoke(this, new CallProfileSelectionChangedEventArgs(_selectedProfile, value));
                }
            }
        }

        /// <summary>
        /// Gets or sets the selected call profile.
        /// </summary>
        public ICallProfile SelectedProfile
        {
            get => _selectedProfile;
            set
            {
                // Only an instance already held in the list can be selected. Assigning null, or a
                // profile the list does not contain, is ignored. The selection can therefore only
                // be cleared through Clear or OnStopping.
                if (!HasCallProfile(value)) return;
                if (_selectedProfile != value)
                {
                    _selectedProfile = value;
                    OnPropertyChanged();
                    CallProfileSelectionChanged?.Invoke(this, new CallProfileSelectionChangedEventArgs(value, _overriddenFixedProfile));
                    // Persisting comes after the event. It also pushes the choice to the current
                    // line, so a user selection reaches the server.
                    SaveSelectedCallProfile(value);
                }
            }
        }

        /// <summary>
        /// Gets if the current user is allowed to use call profiles.
        /// </summary>
        public bool AllowCallProfiles
        {
            get => _allowsCallProfiles;
            internal set
            {
                if (_allowsCallProfiles != value)
                {
                    _allowsCallProfiles = value;
                    OnPropertyChanged();
                }
            }
        }

/// <summary>
        /// Gets if the current user is allowed to perform anonymous callouts.
        /// </summary>
        public bool AllowsAnonymousMakeCalls
        {
            get => _allowsAnonymousMakeCalls;
            internal set
            {
                if (_allowsAnonymousMakeCalls != value)
                {
                    _allowsAnonymousMakeCalls = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Gets if the current user is allowed to perform callouts on behalf of another user.
        /// </summary>
        public bool AllowsImpersonatedMakeCalls
        {
            get => _allowsImpersonatedMakeCalls;
            internal set
            {
                if (_allowsImpersonatedMakeCalls != value)
                {
                    _allowsImpersonatedMakeCalls = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Clears the service and resets it to a default state.
        /// </summary>
        public override void Clear()
        {
            try
            {
                lock (_callProfiles)
                    _callProfiles.Clear();

                // Only the selection is reset here. The override and the pending override id are
                // left as they are.
                _selectedProfile = null;
            }
            catch (Exception e)
            {
                Log.Error("Failed to clear call profile service", e);
            }
        }

        protected override void OnStarting()
        {
            LoadSoftphoneLines();
            // The load is not awaited, so OnStarting returns before any profiles are present.
            // Callers should wait for CallProfilesLoaded.
            LoadCallProfilesAsync().Forget();
            ClientService.ClientContext.SetServiceStateChanged(this);
        }

        protected override void OnStopping()
        {
            // Permissions drop to false on stop and are restored only through
            // ApplyLinePermissions.
            AllowCallProfiles = false;
            var line = _currentLine;
            _currentLine = null;
            // The field is cleared before unsubscribing, so a late PropertyChanged from the old
            // line no longer finds it as the current line.
            if (line != null) line.PropertyChanged -= Line_PropertyChanged;
            _selectedProfile = null;
            _overriddenFixedProfile = null;
            ClientService.ClientContext.SetServiceStateChanged(this);
        }

        internal void ApplyLinePermissions(SPLine line)
        {
            // A null line or a missing permission both give false for all three flags.
            AllowCallProfiles = line?.ACL.HasAccess(SPPermission.Module_CallProfile_View) == true;
            AllowsAnonymousMakeCalls = line?.ACL.HasAccess(SPPermission.MakeCall_AnonymousCallerId) == true;
            AllowsImpersonatedMakeCalls = line?.ACL.HasAccess(SPPermission.MakeCall_ImpersonatedCallerId) == true;
        }

        /// <summary>
        /// Loads all the current callprofiles in the system.
        /// </summary>
        /// <remarks>
        /// This will query the server for all callprofiles.<br/>
        /// Existing callProfiles will be cleared if this operation succeedes.
        /// </remarks>
        public async Task<bool> LoadCallProfilesAsync()
        {
            var ctx = ClientService.ClientContext.Context;

            // Without a context, or with the data object type disabled, call profiles are turned
            // off and the existing list is left untouched.
            if (ctx == null || !IsDataObjectEnabled("call-profile"))
            {
                AllowCallProfiles = false;
                return false;
            }

            if (Log.IsVerboseEnabled) Log.Verbose("Loading Flexi Call Profiles by querying data objects of type 'call-profile'.");

            IList<ICallProfile> callProfiles = new List<ICallProfile>();

            try
            {

                // Locate the most recent information about the current user.
                if (Owner is not User user) return false;

                // Specify the point of view context in which the users applicable call profiles should be found (resolved).
                var userRef = ctx.Core.CreateDataObjectReference("user", user.ObjectId);
                var pointOfViewContext = DataObjectContext.WithPointOfView(userRef);

                // The continuation resumes on the captured context, so the code below runs where
                // the await started.
                var callProfileResult = await ctx.Core.QueryDataObjectsAsync("call-profile", pointOfViewContext).ConfigureAwait(true);
                if (callProfileResult.Result)
                {
                    var result = new List<ICallProfile>();
                    foreach (var item in callProfileResult.Value)
                    {
                        var profile = item.AsCallProfile();
                        var p = new CallProfile(profile);
                        result.Add(p);
                    }
                    // Sorting keeps the list in DisplayName order. UpdateCallProfile relies on
                    // this order when it inserts a changed profile.
                    result.Sort(_callProfileCompare);
                    callProfiles = result;
                }
                else
                {
                    // A failed query is logged and the existing list is left untouched.
                    Log.Error(
                        $"Failed to query callprofiles, " +
                        $"[{callProfileResult.Result.Code}] {callProfileResult.Result.DetailedText}.");
                    return false;
                }
            }
            catch (Exception e)
            {
                Log.Error("Error when loading callprofiles", e);
                return false;
            }

            // replace the local collection with the loaded callprofiles.
            lock (_callProfiles)
            {
                _callProfiles.Clear();
                _callProfiles.AddRange(callProfiles);

                // The pending override id is handled inside the same lock that replaced the list,
                // so it is matched against the freshly loaded profiles.
                var profileId = _overriddenProfileIdAwaitingActivation;
                if (!string.IsNullOrWhiteSpace(profileId))
                {
                    _overriddenProfileIdAwaitingActivation = null;
                    OverriddenFixedProfile = _callProfiles.FirstOrDefault(c => c.ObjectId == profileId);
                }
            }

            CallProfilesLoaded?.Invoke(this, new CallProfilesLoadedEventArgs());
            // Reselection runs after listeners have seen the new list. Reselected profiles are new
            // instances, so SelectedProfile accepts them through the HasCallProfile check.
            ReActivateSavedCallProfile();

            if (!callProfiles.Any())
            {
                Log.Warn("Not a single call profile returned.");
            }
            else
            {
                Log.Info($"{callProfiles.Count} call profiles has been loaded.");
            }

            return true;


        }

        /// <summary>
        /// Event raised when the <see cref="CallProfiles"/> have been (re)loaded/updated.
        /// </summary>
        public event EventHandler<CallProfilesLoadedEventArgs> CallProfilesLoaded;
        /// <summary>
        /// Event raised when the current <see cref="SelectedProfile"/> changes.
        /// </summary>
        public event EventHandler<CallProfileSelectionChangedEventArgs> CallProfileSelectionChanged;

        public override void RegisterDataObjectMonitor(MDataObjectMonitor dataMonitor)
        {
            if (Log.IsVerboseEnabled) Log.Verbose($"CallProfile data object monitor created for context: '{dataMonitor.Context.Id}'");

            dataMonitor.DataObjectCreated += OnDataObjectCallProfileCreatedEvent;
            dataMonitor.DataObjectUpdated += OnDataObjectCallProfileUpdatedEvent;
            dataMonitor.DataObjectDeleted += OnDataObjectCallProfileDeletedEvent;
        }

        public override void UnregisterDataObjectMonitor(MDataObjectMonitor dataMonitor)
        {
            if (Log.IsVerboseEnabled) Log.Verbose($"CallProfile data object monitor removed for context: '{dataMonitor.Context.Id}'");

            dataMonitor.DataObjectCreated -= OnDataObjectCallProfileCreatedEvent;
            dataMonitor.DataObjectUpdated -= OnDataObjectCallProfileUpdatedEvent;
            dataMonitor.DataObjectDeleted -= OnDataObjectCallProfileDeletedEvent;
        }

        private void OnDataObjectCallProfileCreatedEvent(MDataObjectMonitor arg1, DataObject dataObject)
        {
            if (Log.IsVerboseEnabled) Log.Verbose($"ProfileDataObject created");

            // The dataobject to act on
            var callProfileDataObject = dataObject.AsCallProfile();

            // Add the profile and check if its succeeded, then notify those listening
            if (AddCallProfile(callProfileDataObject) || UpdateCallProfile(callProfileDataObject))
                CallProfilesLoaded?.Invoke(this, new CallProfilesLoadedEventArgs());
        }

        private void OnDataObjectCallProfileUpdatedEvent(MDataObjectMonitor arg1, DataObject dataObject)
        {
            if (Log.IsVerboseEnabled) Log.Verbose($"ProfileDataObject updated");

            if (UpdateCallProfile(dataObject.AsCallProfile()))
                CallProfilesLoaded?.Invoke(this, new CallProfilesLoadedEventArgs());
        }

        private void OnDataObjectCallProfileDeletedEvent(MDataObjectMonitor objectMonitor, DataObjectReference dataObject)
        {
            if (Log.IsVerboseEnabled) Log.Verbose($"ProfileDataObject deleted");

            if (DeleteCallProfileWithId(dataObject.ObjectId))
                CallProfilesLoaded?.Invoke(this, new CallProfilesLoadedEventArgs());
        }

        /// <summary>
        /// Pulls all the available lines from the SoftPhone session.
        /// </summary>
        private void LoadSoftphoneLines()
        {
            var ctx = ClientService.ClientContext.Context;
            LoadSoftPhoneLines(ctx.Session.Softphone);
        }

        private void LoadSoftPhoneLines(SPModule softphone)
        {
            var lines = softphone.Lines;
            // Removing the handler before adding it keeps a single subscription when lines are
            // loaded more than once.
            softphone.LineCreated -= OnSoftPhoneLineCreated;
            softphone.LineCreated += OnSoftPhoneLineCreated;
            if (lines != null)
            {
                foreach (var line in lines)
                {
                    OnSoftPhoneLineCreated(line);
                }
            }
        }

        private void OnSoftPhoneLineCreated(SPLine line)
        {
            Log.Verbose($"OnSoftPhoneLineCreated() : {line}");
            // Only the most recently reported line is tracked, and a null line also replaces it.
            _currentLine = line;
            if (line != null)
            {

                line.PropertyChanged -= Line_PropertyChanged;
                line.PropertyChanged += Line_PropertyChanged;

                // check if line supports callprofiles
                if (line.FeatureIsEnabled(SPFeature.CallProfiles))
                {
                    // get the active call profile id
                    var callProfile = line.ActiveCallProfileId;
                    // set it
                    if (!string.IsNullOrEmpty(callProfile))
                    {
                        SetActiveCallProfileId(callProfile).Forget();
                    }
                }
                else
                {
                    // set active profile id to be the one selected here in the ui.
                    var profile = _selectedProfile;
                    if (profile != null)
                        SignalCallProfileChanged(line, profile).ConfigureAwait(false).Forget();
                }
            }
        }

        private bool HasCallProfileWithId(string objectId)
        {
            lock(_callProfiles)
                return _callProfiles.Any(c => string.Equals(c.ObjectId, objectId, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Adds the specified CallProfile dataObject to the list of available callprofiles.
        /// </summary>
        /// <param name="dataObject"></param>
        /// <returns></returns>
        private bool AddCallProfile(CallProfileDataObject dataObject)
        {
            if (HasCallProfileWithId(dataObject.ObjectId))
                return false; // already have that one
            var profile = new CallProfile(dataObject);
            lock(_callProfiles)
                _callProfiles.Add(profile);
            return true;
        }

        /// <summary>
        /// Queries all <see cref="CallProfiles"/> by their <see cref="ObjectId"/>.
        /// </summary>
        /// <param name="callProfileId">The id of the callprofile to search for.</param>
        /// <returns>The specified <see cref="ICallProfile"/> or <see langword="null"/> if outside of search scope.</returns>
        private ICallProfile GetCallProfileWithId(string callProfileId)
        {
            // The snapshot is taken under the lock, so the search does not see concurrent changes
            // to the list.
            lock (_callProfiles)
                return _callProfiles.ToArray()
                    .FirstOrDefault(p => 
                        string.Equals(p.ObjectId, callProfileId, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Updates the specified dataObject and inserts it in its new sorted position if changed.
        /// </summary>
        /// <param name="dataObject"></param>
        private bool UpdateCallProfile(CallProfileDataObject dataObject)
        {
            var profile = GetCallProfileWithId(dataObject.ObjectId);

            // unable to update this CallProfile since we dont have it in our list
            if (profile == null)
                return false;

            try
            {
                // create the updated profile
                var newProfile = new CallProfile(dataObject);
                // lock the list - we are going to be moving stuff in it
                lock (_callProfiles)
                {
                    // remove the existing profile - we'll have the new one to add later
                    _callProfiles.Remove(profile);
                    // check where to insert in the _callProfiles list

                    var added = false;
                    var idx = -1;
                    foreach (var oldProfile in _callProfiles)
                    {
                        idx++;
                        // The new profile is inserted before the first existing profile that does
                        // not sort before it. For example, with A, C, D and a new B, B goes at
                        // index 1. If no such profile exists, it is appended at the end.
                        if (_callProfileCompare.Compare(oldProfile, newProfile) > -1)
                        {
                            _callProfiles.Insert(idx, newProfile);
                            added = true;
                            break;
                        }
                    }

                    if (!added)
                        _callProfiles.Add(newProfile);
                }

                return true;
            }
            catch (Exception e)
            {
                Log.Error("Failed to update callProfile dataObject", e);
            }

            return false;
        }

        /// <summary>
        /// Removes a callprofile with the specified id from the list of available callProfiles.
        /// </summary>
        /// <param name="objectId"></param>
        private bool DeleteCallProfileWithId(string objectId)
        {
            if (string.IsNullOrWhiteSpace(objectId))
                return false;

            try
            {
                lock (_callProfiles)
                {
                    var profile = _callProfiles.ToArray()
                        .FirstOrDefault(p => string.Equals(objectId, p.ObjectId, StringComparison.InvariantCultureIgnoreCase));
                    if(profile != null)
                        _callProfiles.Remove(profile);
                }

                // True is returned even when no profile had that id, so CallProfilesLoaded is
                // still raised.
                return true;
            }
            catch (Exception e)
            {
                Log.Error("Failed to remote callProfile dataObject", e);
            }

            return false;
        }

        private void SaveSelectedCallProfile(ICallProfile callProfile)
        {
            if (callProfile == null)
                LanbeNoSettings.DeleteSetting("Calls", "ActiveProfile");
            else
                LanbeNoSettings.SaveSetting("Calls", "ActiveProfile", callProfile.ObjectId);

            var line = _currentLine;
            if (line != null)
            {
                SignalCallProfileChanged(line, callProfile).Forget();
            }
        }

        private void ReActivateSavedCallProfile()
        {
            try
            {
                var selectedObjectId = LanbeNoSettings.GetSetting<string>("Calls", "ActiveProfile");
                // With no saved id, the current selection is kept unchanged.
                if (selectedObjectId == null)
                    return;

                ICallProfile[] profiles;
                lock (_callProfiles)
                    profiles = _callProfiles.ToArray();
                var profile = profiles.FirstOrDefault(p =>
                    string.Equals(p.ObjectId, selectedObjectId, StringComparison.InvariantCultureIgnoreCase));

                if (profile != null)
                {
                    SelectedProfile = profile;
                }
            }
            catch (Exception e)
            {
                Log.Error("Failed to reactivate the selected call profile", e);
            }
        }

        private async Task SignalCallProfileChanged(SPLine line, ICallProfile newProfile)
        {
            if (Log.IsVerboseEnabled) Log.Info($"Updating server with the currently selected callprofile: '{newProfile}' for line: '{line}'");

            if (line == null)
            {
                var error = "Unable to update server with selected callprofile since no line where available.";
                Log.Error(error);
                ClientService.ClientContext.NotificationService.Error(error);
                return;
            }

            // Only update the server when the line is incoming or outgoing.
            if (line.State != SPLineState.Incoming && line.State != SPLineState.Outgoing)
            {
                return;
            }

            try
            {
                // A null newProfile would fail here. The catch below logs that case instead of the
                // UI being notified.
                var result = await line.SetActiveCallProfileIdAsync(newProfile.ObjectId).ConfigureAwait(false);
                if (result.Code != ErrorCode.NoError)
                {
                    var error = result.HaveLocalizedText ? result.LocalizedText : "Failed to updated server with selected call profile..";
                    Log.Error(error);
                    ClientService.ClientContext.NotificationService.Error(error);
                }
            }
            catch (Exception e)
            {
                Log.Error("Error when calling SetActiveCallProfileIdAsync", e);
            }
        }
        
        private void Line_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // call profile changed on the line
            if (e.PropertyName == "ActiveCallProfileId")
            {
                var line = sender as SPLine;
                if (line != null)
                {
                    // Changes made on the line side flow back into SelectedProfile. Because
                    // SelectedProfile signals the line again, the line is expected to report only
                    // real changes.
                    SetActiveCallProfileId(line.ActiveCallProfileId).Forget();
                }
            }
        }

        /// <summary>
        /// Sets/Selects the callprofile with the provided id, or <see langword="null"/> to call without a profile.
        /// </summary>
        /// <param name="callProfileId">The id of the profile to set as the active call profile, or <see langword="null"/>.</param>
        private async Task SetActiveCallProfileId(string callProfileId)
        {
            try
            {
                var selectedProfile = GetCallProfileWithId(callProfileId);

                // if no call profile is found, it may have been deleted. Lets reload the callprofiles from the server
                if (selectedProfile == null)
                {
                    // The list is reloaded once when the id is unknown, in case the profile was
                    // created after the last load. A null or unknown id then ends in the warning.
                    if (await LoadCallProfilesAsync().ConfigureAwait(false))
                        selectedProfile = GetCallProfileWithId(callProfileId);
                }

                // we've found it
                if (selectedProfile != null)
                {
                    SelectedProfile = selectedProfile;
                }
                else
                    ClientService.ClientContext.NotificationService.Warn("Failed change active CallProfile..");
            }
            catch (Exception e)
            {
                Log.Error("Failed during SetActiveCallProfileId()", e);
            }
        }

        /// <summary>
        /// Checks if the specified <paramref name="profile"/> is present within this <see cref="ICallProfileService"/>.
        /// </summary>
        /// <param name="profile">The profile to check the existence of in this instance.</param>
        /// <returns><see langword="true"/> if the specified <paramref name="profile"/> is present, otherwise <see langword="false"/>.</returns>
        private bool HasCallProfile(ICallProfile profile)
        {
            lock (_callProfiles)
                return _callProfiles.Contains(profile);
        }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            // Repeated calls are ignored once a disposing call has completed.
            if (_disposed) return;
            if (disposing)
            {
                var module = ClientService.ClientContext.Context?.Session?.Softphone;

                if (module != null)
                    module.LineCreated -= OnSoftPhoneLineCreated;

                var line = _currentLine;
                _currentLine = null;
                if (line != null) line.PropertyChanged -= Line_PropertyChanged;

                Clear();
            }
            // The flag is only set for disposing calls, so a finalizer-style call does not block a
            // later explicit Dispose.
            _disposed = disposing;
            base.Dispose(disposing);
        }
    }
}
