/*
 * Keeps the list of CallViewModel instances shown in the call window and answers queries across
 * all of them: which call is active, which member is alerting, and which member view model wraps a
 * given party member. AddCallViewModel and RemoveCallViewModel pair the PropertyChanged
 * subscription with membership in Calls, so a call reporting a change in HaveMultipleMembers makes
 * each of its members refresh their action buttons. RefreshPartiesViewVisibility sets IsVisible
 * from the party counts and then asks every call to refresh its party view state. Each instance
 * writes to its own numbered log channel.
 */
using Welnolin;
using Welnolin.LanbeNo.Softphone;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Services;

namespace ModuleMainWindow.CallWindow2
{
    public class CallsViewModel
        : CallWindowContentBaseViewModel
    {
        #region Fields

        private readonly LogWriter _log;
        private bool _disposed;
        /// <summary>
        /// Shared by all instances and incremented atomically in the constructor, so log names run
        /// CallsVM#1, CallsVM#2 and so on without repeats across threads.
        /// </summary>
        private static int _viewModelCount;

        #endregion

        #region Properties

        public ObservableCollection<CallViewModel> Calls { get; } = new ObservableCollection<CallViewModel>();
        public bool HasParties => Calls.Any();
        /// <summary>
        /// Counts members across all calls, not calls: one call with two members gives true, and so
        /// do two calls with one member each.
        /// </summary>
        public bool HasMultipleParties
        {
            get
            {
                var count = 0;
                foreach (var call in Calls)
                {
                    count += call.Members.Count();
                }
                return count > 1;
            }
        }
        public bool IsActiveCallPartyHeld
        {
            get
            {
                var activeCall = GetActiveCall();
                if (activeCall == null)
                {
                    if (_log.IsVerboseEnabled) _log.Verbose($"IsActiveCallPartyHeld->Get [{false}]");
                    return false;
                }

                return false;
            }
        }
        #endregion

        #region Constructor

        public CallsViewModel()
        {
            var instance = Interlocked.Increment(ref _viewModelCount);
            _log = Platform.Current.GetLogWriter("Calls")[$"CallsVM#{instance}"];
            if (_log.IsVerboseEnabled) _log.Verbose("Initialized..");
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns the first call, in collection order, that has an active remote party member, or
        /// null when none does.
        /// </summary>
        public CallViewModel GetActiveCall()
        {
            CallViewModel activeCall = null;

            foreach (var call in Calls)
            {
                if (call.GetActiveRemotePartyMember() != null)
                {
                    activeCall = call;
                    break;
                }
            }

            if (_log.IsVerboseEnabled) _log.Verbose($"ActiveCall->Get [{activeCall}]");
            return activeCall;
        }

        public CallMemberViewModel GetFirstAlertingCallPartyMember()
        {
            CallMemberViewModel member = null;

            // Within each call Incoming is checked before Ringing, but calls are scanned in order,
            // so a ringing member of an earlier call wins over an incoming member of a later one.
            // Null entries are skipped.
            foreach (var call in Calls)
            {
                if (call != null)
                {
                    member = call.GetMember(SPCallState.Incoming);
                    if (member != null)
                        break;

                    member = call.GetMember(SPCallState.Ringing);
                    if (member != null)
                        break;
                }
            }

            if (_log.IsVerboseEnabled) _log.Verbose($"GetFirstAlertingCallPartyMember->Get [{member}]");
            return member;
        }

        public void AddCallViewModel(CallViewModel callViewModel)
        {
            if (_log.IsVerboseEnabled) _log.Verbose($"AddCallViewModel({callViewModel})");
            // Subscribing here and unsubscribing in RemoveCallViewModel keeps handlers matched to
            // the calls in the list; calls added to Calls directly get no handler.
            callViewModel.PropertyChanged += OnCall_PropertyChanged;
            Calls.Add(callViewModel);
        }

        public void RemoveCallViewModel(CallViewModel callViewModel)
        {
            if (_log.IsVerboseEnabled) _log.Verbose($"RemoveCallViewModel({callViewModel})");
            callViewModel.PropertyChanged -= OnCall_PropertyChanged;
            // Removing a call that is not in the list does nothing: the unsubscribe and
            // Collection.Remove both become no-ops.
            Calls.Remove(callViewModel);
        }

        /// <summary>
        /// Asks each call in turn and returns the first match, or null if no call knows the member.
        /// </summary>
        public CallMemberViewModel FindViewModelFor(ICallPartyMember member)
        {
            foreach (var call in Calls)
            {
                var viewModel = call.FindViewModelFor(member);
                if (viewModel != null)
                {
                    return viewModel;
                }
            }

            return null;
        }

        public void RefreshPartyMembersIsEitherResumableOrSwappable()
        {
            if (_log.IsVerboseEnabled) _log.Verbose($"RefreshPartyMembersIsEitherResumableOrSwappable()");
            foreach (var call in Calls)
            {
                call.RefreshPartyViewState();
            }
        }

        private void OnCall_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e == null || sender == null)
                return;

            var partyViewModel = sender as CallViewModel;
            if (partyViewModel == null)
                return;

            // Duration changes are left out of the log, but they still pass through the checks
            // below.
            if (_log.IsVerboseEnabled && e.PropertyName != "Duration")
                _log.Verbose("Party_PropertyChanged(" + e.PropertyName + ")");

            // Only HaveMultipleMembers reaches the members. The other property changes are just
            // logged.
            if (e.PropertyName == "HaveMultipleMembers")
            {
                foreach (var party in partyViewModel.Members)
                {
                    party.RefreshActionButtons();
                }
            }
        }
        #endregion

        #region RefreshPartiesViewVisibility() - will hide/show call-party view

        internal void RefreshPartiesViewVisibility()
        {
            if (_log.IsVerboseEnabled) _log.Verbose("RefreshPartiesViewVisibility()");
            IsVisible = HasParties && (HasMultipleParties || HasMultipleParties) || HasMultipleParties;
            // Runs after IsVisible is updated, so each call refreshes its party view state in
            // every case.
            RefreshPartyMembersIsEitherResumableOrSwappable();
        }
        #endregion

        #region Dispose()

        protected override void Dispose(bool disposing)
        {
            // Once _disposed is set, later calls return at once without clearing Calls or calling
            // base.
            if (_disposed)
                return;

            if (disposing)
            {
                // Only a disposing call empties Calls. Base disposal runs in both cases.
                Calls.Clear();
            }

            _disposed = disposing;
            base.Dispose(disposing);
        }
        #endregion
    }
}
