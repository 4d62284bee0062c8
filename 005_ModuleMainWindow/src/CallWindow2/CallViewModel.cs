/*
 * Mirrors one call's remote party members into bindable collections of CallMemberViewModel and
 * derives call-level flags and text from them. The constructor hooks the wrapped party member and
 * its call, then loads the members already present; later additions and removals arrive as call
 * events that are moved to the UI thread and handled by LoadMember and UnloadMember. Property
 * changes from each member view model keep HeldMembers and the Duration text current. A 100 ms
 * thread-pool timer asks every member to refresh its duration. Dispose stops the timer first, then
 * detaches every handler and disposes the member view models.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Welnolin;
using Welnolin.Collections.Generic;
using Welnolin.LanbeNo.Softphone;
using Prism.Commands;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;


namespace ModuleMainWindow.CallWindow2
{
    /// <summary>
    /// Represents single call as part of Calls collection
    /// </summary>
    public sealed class CallViewModel : CallPartBaseViewModel
    {
        private         bool                                 _disposed;
        private         string                               _callId;
        private         bool                                 _isGroupCall;
        private         bool                                 _hasPartyMemberWithGroupCall;
        /// <summary>
        /// The party member this view model follows. Dispose sets it to null, so Duration, Id,
        /// ToString and Equals all handle null.
        /// </summary>
        private         ICallPartyMember                     _member;
        /// <summary>
        /// Thread-pool timer created by StartPartyRefreshTimer; null whenever no timer is running.
        /// </summary>
        private         Timer                                _partyRefreshTimer;
        /// <summary>
        /// View model for the call's local member. It is kept outside Members, so member counts,
        /// group detection and the GetMember lookups do not see it.
        /// </summary>
        private         CallMemberViewModel                  _localPartyMember;
        /// <summary>
        /// Shared by all instances and only changed through Interlocked, so instances created at
        /// the same time still get distinct numbers for their log names.
        /// </summary>
        private static  int                                  _viewModelCount;
        
        /// <summary>
        /// Remote member view models, changed only on the UI thread by the load and unload paths.
        /// Its count drives HaveMembers, HaveMultipleMembers and IsGroupCall.
        /// </summary>
        public          ObservableCollection<CallMemberViewModel> Members        { get; } = new ObservableCollection<CallMemberViewModel>();
        /// <summary>
        /// Members whose IsHeld is set, maintained by UpdateHeldMemberState and emptied whenever a
        /// member is unloaded.
        /// </summary>
        public          ObservableCollection<CallMemberViewModel> HeldMembers    { get; } = new ObservableCollection<CallMemberViewModel>();

        #region CTOR + INIT HELPERS
        public CallViewModel(ICallPartyMember callPartyMember, CallWindowViewModel windowViewModel)
        {
            // initialize
            _member                    = callPartyMember ?? throw new ArgumentNullException(nameof(callPartyMember));

            // This must come before any member is added, because AddMember calls
            // UpdateHeldMemberState, which reaches the window view model.
            SetWindowViewModel(windowViewModel ?? throw new ArgumentNullException(nameof(windowViewModel)));

            int instanceNumber         = Interlocked.Increment(ref _viewModelCount);
            // Log is read without a null check in AddMember and the property getters, so it must
            // be assigned before the first member is loaded. The third instance created, for
            // example, logs as CallViewModel#3.
            Log                        = Welnolin.Platform.Current.GetLogWriter("Calls")[$"CallViewModel#{instanceNumber}"];
            
            Log.Verbose("Initializing");

            // monitor party members for changes
            _member.PropertyChanged    += OnCallPartyMember_PropertyChanged;
            
            // ReSharper disable ExplicitCallerInfoArgument
            Displayname                = "";
            Address                    = "";
            // ReSharper restore ExplicitCallerInfoArgument

            // monitor call party members
            callPartyMember.Call.MemberCollectionChanged += OnParty_MemberCollectionChanged;

            // process members already in call
            ICallPartyMember[]     memberList = callPartyMember.Call.GetRemoteMembers();
            
            // The collection-changed handler is attached before this snapshot is read, so a member
            // that joins meanwhile is not missed. If it appears both here and in an Add event, the
            // ObjectId check in AddMember drops the second copy.
            if (memberList.Any())
            {
                if (Log.IsVerboseEnabled)
                    Log.Verbose("InitRemoteMembers");
                
                foreach (ICallPartyMember member in memberList)
                {
                    if (member == null)
                        continue;
                    
                    // The local part is skipped, so only remote members are added.
                    if (member.IsLocalPart)
                        continue;
                    
                    // A null return means a view model with this ObjectId is already loaded, so
                    // Address is not overwritten for it.
                    CallMemberViewModel memberViewModel = AddMember(member);
                    
                    if (memberViewModel == null)
                        continue;
                        
                    // ReSharper disable ExplicitCallerInfoArgument
                    Displayname = "";
                    // Each loaded member overwrites Address, so after the loop it holds the
                    // address of the last member added.
                    Address     =  memberViewModel.Address;
                    // ReSharper restore ExplicitCallerInfoArgument
                }
            }

            // This writes the field directly, so no CallId change notification or log entry is
            // produced during construction.
            _callId                     = callPartyMember.Call.CallId;

            // local call party member (of user that has multiple local registration)
            var localMember             = callPartyMember.Call.LocalMember;

            if (localMember != null)
            {
                // The local member gets its own handler subscription so its Duration changes still
                // reach the call's Duration. Its IsHeld changes are ignored by
                // UpdateHeldMemberState.
                _localPartyMember       = new CallMemberViewModel(this, localMember);
                _localPartyMember.PropertyChanged += OnMemberViewModel_PropertyChanged;
            }

            // The timer's first tick is due immediately, so it starts only after the members and
            // the local member view model exist.
            StartPartyRefreshTimer();
            
            Log.Verbose("Initialized");
        }
        
        private void OnCallPartyMember_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == null || e == null)
                return;

            var partyMember = sender as ICallPartyMember;
            
            if (partyMember == null)
                return;

            // Only the active name and active address are mirrored. All other property names are
            // ignored.
            switch (e.PropertyName)
            {
            case nameof(ICallPartyMember.ActiveMemberName):
                {
                    // ReSharper disable once ExplicitCallerInfoArgument
                    Displayname = partyMember.ActiveMemberName;
                    break;
                }
                
            case nameof(ICallPartyMember.ActiveMemberAddress):
                {
                    // ReSharper disable once ExplicitCallerInfoArgument
                    Address     = partyMember.ActiveMemberAddress;
                    break;
                }
            }
        }
        
        private void OnParty_MemberCollectionChanged(object sender, CollectionChangedEventArgs<ICallPartyMember> e)
        {
            // Call events can be raised on any thread, while Members and HeldMembers are bound to
            // views, so all handling runs on the UI thread.
            LanbeNoObject.RunOnUiThread(OnParty_MemberCollectionChangedHandler, sender, e);
        }

        private void OnParty_MemberCollectionChangedHandler(object sender, CollectionChangedEventArgs<ICallPartyMember> e)
        {
            switch (e.Action)
            {
            case Operation.Add:
                LoadMember(e.Item);
                break;
                
            case Operation.Remove:
                UnloadMember(e.Item);
                break;
                
            case Operation.Clear:
                // The Clear branch takes a snapshot and empties Members first, then unloads each
                // view model. Its Members.Remove calls do nothing, but it still detaches the
                // handler, removes held entries and raises the flag notifications. Actions other
                // than Add, Remove and Clear are ignored.
                CallMemberViewModel[] memberViewModels = Members.ToArray();
                    
                Members.Clear();

                foreach (CallMemberViewModel memberViewModel in memberViewModels)
                    UnloadMemberViewModel(memberViewModel);

                break;
            }
        }

        private void OnMemberViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == null || e == null)
                return;
            
            var callPartyMemberViewModel = sender as CallMemberViewModel;
            
            if (callPartyMemberViewModel == null)
                return;
            
            switch (e.PropertyName)
            {
            case nameof(CallMemberViewModel.IsHeld):
                
                // HeldMembers is a bound collection, so the update is sent to the UI thread even
                // when this event arrives on a timer thread.
                LanbeNoObject.RunOnUiThread(UpdateHeldMemberState, callPartyMemberViewModel);
                
                break;

            case nameof(CallMemberViewModel.Duration):
                
                // update from member to displayed time
                OnPropertyChanged(nameof(Duration));
                break;
            }
        }

        private void UpdateHeldMemberState(CallMemberViewModel member)
        {
            // The local member never appears in HeldMembers.
            if (member.IsLocalPart)
                return;
            
            if (member.IsHeld)
            {
                Log?.Verbose($"UpdateHeldMemberState('{member}') is held, checking if we should add to list of held members");

                // The Contains check keeps an entry from being added twice when IsHeld is reported
                // true more than once.
                if (!HeldMembers.Contains(member))
                    HeldMembers.Add(member);
            }
            else
            {
                Log?.Verbose($"UpdateHeldMemberState('{member}') is not held, removing from list of held members");
                HeldMembers.Remove(member);
            }
                
            OnPropertyChanged(nameof(HaveHeldMembers));
                
            // This tells the window's call list that held parties may have appeared or
            // disappeared.
            GetWindowViewModelOrNull()?.CallsViewModel.RefreshPartiesViewVisibility();
        }
        #endregion
        
        public CallMemberViewModel PartyLocalMember
        {
            get
            {
                if (Log.IsVerboseEnabled)
                    Log.Verbose($"PartyLocalMember->Get [{(_localPartyMember == null ? "null" : "not-null")}]");

                return _localPartyMember;
            }
            private set
            {
                // Notification fires only when the reference changes. The setter is private and
                // does not replace the existing subscription.
                if (_localPartyMember != value)
                {
                    if (Log.IsVerboseEnabled)
                        Log.Verbose($"PartyLocalMember->Set [{(value == null ? "null" : "not-null")}]");

                    _localPartyMember  = value;
                    
                    OnPropertyChanged();
                }
            }
        }
        

        public bool HaveActiveMember
        {
            get
            {
                foreach (CallMemberViewModel member in Members)
                {
                    // Members whose call state is Disconnected or Unknown do not
                    // count; any other state, including held, makes this true. An empty list gives
                    // false.
                    switch (member.CallState)
                    {
                    case SPCallState.Disconnected:
                    case SPCallState.Unknown:
                        continue;
                        
                    default:
                        return true;
                    }
                }
                return false;
            }
        }

        public bool HaveInActiveMember
        {
            get
            {
                // This checks IsHeld on remote members only, because the local member is not in
                // Members.
                foreach (CallMemberViewModel member in Members)
                {
                    if (member.IsHeld)
                        return true;
                }

                return false;
            }
        }

        public bool IsGroupCall
        {
            get
            {
                if (Log.IsVerboseEnabled)
                    Log.Verbose($"IsGroupCall->Get [{_isGroupCall}]");

                return _isGroupCall;
            }
            private set
            {
                // IsGroupCall is set only through EvaluateIsGroupCall. Listeners are notified only
                // when the value actually flips.
                if (_isGroupCall != value)
                {
                    if (Log.IsVerboseEnabled)
                        Log.Verbose($"IsGroupCall->Set [{value}]");

                    _isGroupCall = value;

                    OnPropertyChanged();
                }
            }
        }

        private bool HasPartyMemberWithGroupCall
        {
            get
            {
                if (Log.IsVerboseEnabled)
                    Log.Verbose($"HasPartyMemberWithGroupCall->Get [{_hasPartyMemberWithGroupCall}]");

                return _hasPartyMemberWithGroupCall;
            }
            set
            {
                if (_hasPartyMemberWithGroupCall != value)
                {
                    if (Log.IsVerboseEnabled)
                        Log.Verbose($"HasPartyMemberWithGroupCall->Set [{value}]");

                    _hasPartyMemberWithGroupCall = value;
                    
                    // The stored flag feeds the group test, so any change re-evaluates IsGroupCall
                    // at once.
                    EvaluateIsGroupCall();
                }
            }
        }
        
        public bool HaveHeldMembers
        {
            get { return HeldMembers.Any(); }
        }

        public bool HaveMembers
        {
            get
            {
                bool rv = Members?.Any() == true;
                
                if (Log.IsVerboseEnabled)
                    Log.Verbose($"HaveMembers->Get [{rv}]");
                
                return rv;
            }
        }

        public bool HaveMultipleMembers
        {
            get
            {
                bool rv = (Members?.Count > 1);

                if (Log.IsVerboseEnabled)
                    Log.Verbose($"HaveMembers->Get [{rv}]");

                return rv;
            }
        }

        public bool HaveMemberWithCallState(SPCallState callState)
        {
            return GetMember(callState) != null;
        }

        public CallMemberViewModel GetMember(SPCallState callState)
        {
            // This returns the first remote member, in load order, with exactly the requested
            // state, or null. Disconnected and Unknown members can be matched too.
            foreach (CallMemberViewModel member in Members)
            {
                if (member.IsLocalPart)
                    continue;

                if (member.CallState == callState)
                    return member;
            }
            return null;
        }

        public string CallId
        {
            get
            {
                string rv = _callId;

                if (Log.IsVerboseEnabled)
                    Log.Verbose("CallId->Get [" + rv + "]");

                return rv;
            }
            set
            {
                // The comparison ignores case, so changing "abc" to "ABC" keeps the old value and
                // raises nothing.
                if (!string.Equals(value, _callId, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (Log.IsVerboseEnabled)
                        Log.Verbose("CallId->Set [" + value + "]");

                    _callId = value;

                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Active time formatted to HH:mm:ss
        /// 
        /// Also the only means to monitor Time PropertyChanged event
        /// </summary>
        public string Duration
        {
            get
            {
                ICallPartyMember member = _member;
                string           rv;
                
                if (member == null)
                    return "";

                // The time comes from the call itself, not from any one member, and FormatDuration
                // turns it into display text.
                rv = FormatDuration(member.Call.Duration);
                
                return rv;
            }
        }

        /// <summary>
        /// Either callId or random value that's used to identify this view item
        /// </summary>
        public string Id
        {
            get
            {
                // This is read live from the call on every access. It returns an empty string
                // after disposal or when the call has no id.
                string rv      = _member?.Call?.CallId ?? "";

                if (Log.IsVerboseEnabled)
                    Log.Verbose("Id->Get [" + rv + "]");

                return rv;
            }
        }

        /// <summary>
        /// updates all view property related to active call (i.e. call buttons, etc)
        /// </summary>
        public void RefreshPartyViewState()
        {
            foreach (CallMemberViewModel member in Members)
            {
                member.RefreshActionButtons();
            }
        }

        public CallMemberViewModel GetActiveRemotePartyMember()
        {
            return GetMember(SPCallState.Connected);
        }

        public CallMemberViewModel GetActiveOrAlertingRemotePartyMember()
        {
            // Lookup priority is Connected, then Ringing, then Held. With one ringing member and
            // one held member, for example, the ringing member is returned.
            var member = GetMember(SPCallState.Connected);

            if (member != null)
                return member;

            member = GetMember(SPCallState.Ringing);

            if (member != null)
                return member;

            member = GetMember(SPCallState.Held);

            if (member != null)
                return member;

            return null;
        }

        #region INTERNALS
        private void EvaluateIsGroupCall()
        {
            if (Log.IsVerboseEnabled)
                Log.Verbose("EvaluateIsGroupCall()");
            // A single remote member counts as a group call only when the stored flag is set. A
            // second member makes IsGroupCall true on its own, and unloading back to one member
            // makes it false again unless the flag is set.
            IsGroupCall = HasPartyMemberWithGroupCall || (Members?.Count > 1);
        }

        private void LoadMember(ICallPartyMember newMember)
        {
            if (Log.IsVerboseEnabled)
                Log.Verbose("LoadMember()");

            CallMemberViewModel addedViewModel = AddMember(newMember);

            if (addedViewModel == null)
                return;
                
            Displayname = "";
            Address     = addedViewModel.Address;
            
            // This runs after AddMember has already changed Members. The Add path reaches here
            // through RunOnUiThread.
            LanbeNoObject.EnsureIsCalledFromUiThread();

            GetWindowViewModelOrNull()?.UpdateCurrentCall();
        }
        
        private CallMemberViewModel AddMember(ICallPartyMember member)
        {
            if (Log.IsVerboseEnabled)
                Log.Verbose("AddMember() ");

            // The ObjectId match here is exact. A null return tells callers the member was already
            // present.
            if (Members.Contains(existing => existing.ObjectId == member.ObjectId))
                return null;

            var memberViewModel    = new CallMemberViewModel(this, member);
            
            // Removing the handler before adding it guarantees exactly one subscription on this
            // view model.
            memberViewModel.PropertyChanged   -= OnMemberViewModel_PropertyChanged;
            memberViewModel.PropertyChanged   += OnMemberViewModel_PropertyChanged;
            
            Members.Add(memberViewModel);
            
            EvaluateIsGroupCall();
            
            // A member that is already held when it joins is placed into HeldMembers right away.
            UpdateHeldMemberState(memberViewModel);

            OnPropertyChanged(nameof(HaveMembers));
            OnPropertyChanged(nameof(HaveMultipleMembers));
            
            return memberViewModel;
        }
        
        private void UnloadMember(ICallPartyMember member)
        {
            if (Log.IsVerboseEnabled)
                Log.Verbose("UnloadMember()");

            CallMemberViewModel memberViewModel = FindViewModelFor(member);
            
            if (memberViewModel == null)
                return;
            
            UnloadMemberViewModel(memberViewModel);
            
            // After its view model is unloaded, the ICallPartyMember itself is disposed here. The
            // Clear path does not do this.
            member.Dispose();
        }
        
        private void UnloadMemberViewModel(CallMemberViewModel memberViewModel)
        {
            // The handler is detached first, so a late IsHeld or Duration change from this view
            // model no longer reaches the call.
            memberViewModel.PropertyChanged -= OnMemberViewModel_PropertyChanged;
            
            Members.Remove(memberViewModel);
            HeldMembers.Remove(memberViewModel);
            
            EvaluateIsGroupCall();

            OnPropertyChanged(nameof(HaveMembers));
            OnPropertyChanged(nameof(HaveMultipleMembers));
            OnPropertyChanged(nameof(HaveHeldMembers));
        }

        public CallMemberViewModel FindViewModelFor(ICallPartyMember memberToFind)
        {
            string memberObjectId = memberToFind.ObjectId;
            
            // This searches a copy of Members and compares ObjectId ignoring case. It returns null
            // when nothing matches.
            foreach (CallMemberViewModel memberViewModel in Members.ToArray())
            {
                if (string.Equals(memberViewModel.ObjectId, memberObjectId, StringComparison.InvariantCultureIgnoreCase))
                    return memberViewModel;
            }
            
            return null;
        }

        private void StartPartyRefreshTimer()
        {
            // The null check ensures that a second call never creates a second timer.
            if (_partyRefreshTimer != null)
                return;

            if (Log.IsVerboseEnabled)
                Log.Verbose("StartPartyRefreshTimer()");

            // The first tick is due at once and repeats every 100 ms, about ten refreshes a
            // second, on thread-pool threads.
            _partyRefreshTimer = new Timer(OnPartyRefreshTimer_Elapsed, null, 0, 100);
        }

        private void OnPartyRefreshTimer_Elapsed(object o)
        {
            try
            { 
                // The loop runs over a copy of Members taken at the tick, not over the live bound
                // collection.
                foreach (CallMemberViewModel callMember in new List<CallMemberViewModel>(Members))
                    callMember.RefreshDuration();
            }
            catch (Exception excep)
            {
                // An exception escaping a thread-pool timer callback would end the process, so it
                // is logged and the next tick proceeds.
                Log.Error("Exception in CallPartyViewViewModel.OnTimerTriggered", excep);
            }
        }
        
        private void StopPartyRefreshTimer()
        {
            if (_partyRefreshTimer == null)
                return;
            
            if (Log.IsVerboseEnabled)
                Log.Verbose("StopPartyRefreshTimer()");
            
            Timer partyRefreshTimer  = _partyRefreshTimer;
                  // The field is cleared before Dispose so that StartPartyRefreshTimer sees no
                  // timer. A callback already in progress may still finish afterwards.
                  _partyRefreshTimer = null;
            
            partyRefreshTimer.Dispose();
        }
        #endregion

        #region OVERRIDES
        public bool Equals(ICallPartyMember other)
        {
            ICallPartyMember localMember = _member;
            
            // After disposal _member is null, so a disposed view model compares equal only to
            // null.
            if (other == null && localMember == null)
                return true;

            return (localMember != null && localMember.Equals(other));
        }

        public bool Equals(CallViewModel other)
        {
            // Two call view models are equal only when they are the same instance.
            return ReferenceEquals(this, other);
        }

        public override string ToString()
        {
            // Every member access is null-conditional, so this still works after disposal, with
            // empty values.
            return $"ObjectId: \'{base.ObjectId}', CallId: '{_member?.Call?.CallId}', (Address: '{_member?.ActiveMemberAddress}', Name: '{_member?.ActiveMemberName}'), (RootAddress: '{_member?.RootMemberAddress}', RootName: '{_member?.RootMemberName}')";
        }

        protected override void Dispose(bool disposing)
        {
            // Cleanup runs at most once after Dispose(true). Because _disposed only takes the
            // value of disposing, a Dispose(false) call does not block a later Dispose(true).
            if (_disposed)
                return;
            
            if (disposing)
            {
                if (Log.IsVerboseEnabled)
                    Log.Verbose("Disposing..");

                // The timer is stopped first, so later ticks do not iterate Members while it is
                // being torn down.
                StopPartyRefreshTimer();

                ICallPartyMember localMember = _member;
                                 _member     = null;
                
                if (localMember != null)
                {
                    localMember.PropertyChanged -= OnCallPartyMember_PropertyChanged;
                    // The call-event handler is detached, so no further Add or Remove events reach
                    // this view model after disposal.
                    localMember.Call.MemberCollectionChanged -= OnParty_MemberCollectionChanged;
                }
                
                // Members is copied and cleared before each view model is detached and disposed,
                // so bound views drop them first.
                CallMemberViewModel[] members = Members.ToArray();

                Members.Clear();
                
                foreach (CallMemberViewModel memberViewModel in members)
                {
                    memberViewModel.PropertyChanged -= OnMemberViewModel_PropertyChanged;
                    memberViewModel.Dispose();
                }

                HeldMembers.Clear();

                // The local member was never in Members, so it is disposed separately. Its handler
                // is not detached here.
                _localPartyMember?.Dispose();
                _localPartyMember = null;
            }

            _disposed = disposing;
            
            base.Dispose(disposing);
        }
        #endregion
    }
}
