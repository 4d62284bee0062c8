using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Welnolin;
using Welnolin.LanbeNo.Softphone;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui.Services.Calls
{
    /// <summary>
    /// A call of the soft-phone or of a monitored line over its SPCall: one CallPartyMember per
    /// party at the root of the call (children of a party are followed by its member), the local
    /// one apart. The members' state changes are passed on as the call's.
    /// </summary>
    public sealed class Call : LanbeNoDataObject, ICall
    {
        /// <summary>
        /// The calls log; each member gets it and the call logs under its own "Call#" entry in it.
        /// </summary>
        private readonly LogWriter _callsLog;
        /// <summary>
        /// Guarded by locking the list itself, since parties can be added while the UI reads the
        /// members.
        /// </summary>
        private readonly List<CallPartyMember> _remoteMembers = new List<CallPartyMember>();
        private CallPartyMember _localMember;
        /// <summary>
        /// The remote member the call is shown as being with; null until a remote member connects.
        /// </summary>
        private ICallPartyMember _activeParty;
        private bool _disposed;

        public event EventHandler<CallStateChangedEventArgs> CallStateChanged;

        public event EventHandler<ActiveCallPartyChangedEventArgs> ActiveCallPartyChanged;

        public event EventHandler<CollectionChangedEventArgs<ICallPartyMember>> MemberCollectionChanged;

        public Call(SPCall spCall)
        {
            // Subscribing before replaying the existing parties means none is missed. One seen
            // both ways is dropped by the duplicate checks in OnSpCall_PartyAdded.
            SpCall = spCall ?? throw new ArgumentNullException(nameof(spCall));
            ObjectId = spCall.ObjectId;
            _callsLog = Platform.Current.GetLogWriter(LanbeNoPlatformSettings.Logs.Calls);
            SetLogger(_callsLog["Call#" + spCall.ObjectId]);

            spCall.PartyAdded += OnSpCall_PartyAdded;
            foreach (var party in spCall.Parties)
                OnSpCall_PartyAdded(party);
        }

        public SPCall SpCall { get; }

        public string CallId => SpCall.ObjectId;

        public SPCallDirection InitialDirection => SpCall.InitialDirection;

        /// <summary>
        /// Before a local member exists, the direction the call started with decides.
        /// </summary>
        public bool IsInbound => _localMember?.IsInboundCall ?? InitialDirection == SPCallDirection.Inbound;

        /// <summary>
        /// A connected remote member's time counts first, then the local member's; zero when there
        /// is neither.
        /// </summary>
        public TimeSpan Duration => ConnectedMember?.Duration ?? _localMember?.Duration ?? TimeSpan.Zero;

        public ICallPartyMember LocalMember => _localMember;

        /// <summary>
        /// The first remote member that is connected, or null.
        /// </summary>
        public ICallPartyMember ConnectedMember => GetRemoteMembers().FirstOrDefault(m => m.IsConnected);

        /// <summary>
        /// Without an active party the first remote member stands in; empty rather than null when
        /// there is no remote member.
        /// </summary>
        public string ActiveMemberAddress => (_activeParty ?? GetRemoteMembers().FirstOrDefault())?.ActiveMemberAddress ?? string.Empty;

        public string ActiveMemberName => (_activeParty ?? GetRemoteMembers().FirstOrDefault())?.ActiveMemberName ?? string.Empty;

        public ICallPartyMember[] GetRemoteMembers()
        {
            // A copy, so callers can iterate without holding the lock while members are added.
            lock (_remoteMembers)
                return _remoteMembers.ToArray<ICallPartyMember>();
        }

        public IList<ICallPartyMember> GetAllUniqueRemoteMembersForAllCalls()
        {
            // Without a logged-on user's call service only this call's members are taken.
            var calls = ClientService.ClientContext?.CurrentUser?.CallService?.Calls.ToArray() ?? new ICall[] { this };
            // One member per address, the first one met winning; a member without an address is
            // keyed by its ObjectId. Two calls each with a member at the same address give one
            // entry.
            return calls.SelectMany(c => c.GetRemoteMembers())
                .GroupBy(m => m.ActiveMemberAddress ?? m.ObjectId)
                .Select(g => g.First())
                .ToList();
        }

        public bool Answer()
        {
            return Answer(_localMember);
        }

        /// <summary>
        /// Returns false, and only logs, when there is no party or the party cannot answer.
        /// </summary>
        public bool Answer(ICallPartyMember activeParty)
        {
            if (activeParty == null || !activeParty.Capabilities.HasFlag(CallCapabilities.Answer))
            {
                _log?.Warn($"Answer(): '{activeParty?.ActiveMemberAddress}' can not be answered");
                return false;
            }

            // The whisper settings come from the current user's call service; without one, null is
            // passed.
            activeParty.Answer(ClientService.ClientContext?.CurrentUser?.CallService?.GetWhisperConfiguration());
            return true;
        }

        #region ICallMethods: on the local member

        /// <summary>
        /// All of these do nothing, or return a completed task, while no local party has arrived.
        /// </summary>
        public void MakeCall(Uri destination) => _localMember?.MakeCall(destination);

        /// <summary>
        /// Hangup and CreateConference act on the whole SPCall and are not awaited.
        /// </summary>
        public void Hangup() => SpCall.DisconnectAsync().Forget();

        public void Answer(WhisperOptions whisper = null) => _localMember?.Answer(whisper);

        public void ParkCall() => _localMember?.ParkCall();

        public void UnparkCall() => _localMember?.UnparkCall();

        public void PickCall() => _localMember?.PickCall();

        public void SendDtmf(string digit, bool enableUserFeedback) => _localMember?.SendDtmf(digit, enableUserFeedback);

        public void TransferTo(ICallPartyMember partyMemberDestination) => _localMember?.TransferTo(partyMemberDestination);

        public void BlindTransferTo(string destination) => _localMember?.BlindTransferTo(destination);

        public void CreateConference() => SpCall.ConferenceAsync().Forget();

        public Task StartRecordingAsync() => _localMember?.StartRecordingAsync() ?? Task.CompletedTask;

        public Task StopRecordingAsync() => _localMember?.StopRecordingAsync() ?? Task.CompletedTask;

        public Task SuspendRecordingAsync() => _localMember?.SuspendRecordingAsync() ?? Task.CompletedTask;

        public Task ResumeRecordingAsync() => _localMember?.ResumeRecordingAsync() ?? Task.CompletedTask;

        #endregion

        /// <summary>
        /// Ignored once disposed, so a party arriving during or after Dispose creates no member.
        /// </summary>
        private void OnSpCall_PartyAdded(SPCallParty party)
        {
            // A party under another party belongs to the member of its root.
            if (party == null || party.ParentParty != null || _disposed)
                return;

            CallPartyMember member;
            if (party.Origin == SPCallOrigin.Local)
            {
                // Only the first local party becomes the local member; later ones are ignored.
                if (_localMember != null)
                    return;
                member = new CallPartyMember(_callsLog, this, party, true);
                _localMember = member;
                OnPropertyChanged(nameof(LocalMember));
            }
            else
            {
                lock (_remoteMembers)
                {
                    // The same remote party can arrive twice, through the event and through the
                    // constructor's replay.
                    if (_remoteMembers.Any(m => m.ObjectId == party.ObjectId))
                        return;
                    member = new CallPartyMember(_callsLog, this, party);
                    _remoteMembers.Add(member);
                }
            }

            // Subscribed only after the member is stored, so its first state change finds it in
            // the call.
            member.CallStateChanged += OnMember_CallStateChanged;
            if (_log?.IsVerboseEnabled == true)
                _log.Verbose($"Member added: {member}");
            MemberCollectionChanged?.Invoke(this, new CollectionChangedEventArgs<ICallPartyMember>(Operation.Add, member));
            // The state the party was created in is handed on once.
            OnMember_CallStateChanged(member, new CallStateChangedEventArgs(this, member));
        }

        private void OnMember_CallStateChanged(object sender, CallStateChangedEventArgs e)
        {
            var member = e.PartyMember;
            // Only remote members move the active party; the local member's changes are still
            // passed on.
            if (member != null && member.IsRemotePart)
            {
                // The remote member that connects last is the one the call is with.
                if (e.NewCallState == SPCallState.Connected && !ReferenceEquals(_activeParty, member))
                    SetActiveParty(member);
                else if (e.IsDisconnecting && ReferenceEquals(_activeParty, member))
                    SetActiveParty(ConnectedMember);
            }

            // Every member change is passed on, including the initial one raised when a member is
            // added.
            CallStateChanged?.Invoke(this, e);
        }

        private void SetActiveParty(ICallPartyMember member)
        {
            // The derived address and name change with the active party, so both are announced.
            _activeParty = member;
            OnPropertyChanged(nameof(ActiveMemberAddress));
            OnPropertyChanged(nameof(ActiveMemberName));
            ActiveCallPartyChanged?.Invoke(this, new ActiveCallPartyChangedEventArgs(member));
        }

        public override string ToString() => $"Call '{CallId}' ({InitialDirection}) with '{ActiveMemberAddress}'";

        /// <summary>
        /// Idempotent; _disposed is set first so OnSpCall_PartyAdded stops adding members.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_disposed)
                return;
            _disposed = true;

            if (disposing)
            {
                SpCall.PartyAdded -= OnSpCall_PartyAdded;

                CallPartyMember[] members;
                lock (_remoteMembers)
                {
                    // Copied and cleared under the lock, then disposed outside it, so member
                    // disposal never runs while the lock is held.
                    members = _remoteMembers.ToArray();
                    _remoteMembers.Clear();
                }
                foreach (var member in members.Concat(new[] { _localMember }).Where(m => m != null))
                {
                    // Unsubscribed before disposal, so a state change raised while a member is
                    // disposed does not reach the call's listeners.
                    member.CallStateChanged -= OnMember_CallStateChanged;
                    member.Dispose();
                }
                _localMember = null;
                // Clear is announced before the events are dropped, so current listeners still
                // hear it.
                MemberCollectionChanged?.Invoke(this, new CollectionChangedEventArgs<ICallPartyMember>(Operation.Clear));

                CallStateChanged = null;
                ActiveCallPartyChanged = null;
                MemberCollectionChanged = null;
            }

            base.Dispose(disposing);
        }
    }
}
