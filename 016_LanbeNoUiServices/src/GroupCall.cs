using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Welnolin.LanbeNo.Softphone;
using LanbeNo.Ui.Infrastructure;

namespace LanbeNo.Ui.Services
{
    /// <summary>
    /// A call waiting in a group queue. Its party is the caller, the first party at the root of
    /// the call; the actions, permissions and queued time are the party's.
    /// </summary>
    public sealed class GroupCall : LanbeNoDataObject, IGroupCall
    {
        private readonly SPCall _call;
        private GroupCallParty _callParty;
        private bool _disposed;

        public GroupCall(SPCall call)
        {
            // Only a non-null call is accepted; every member reads from it.
            _call = call ?? throw new ArgumentNullException(nameof(call));
            ObjectId = call.ObjectId;

            // Subscribing before the scan means a root party added meanwhile is not missed.
            // OnCall_PartyAdded adopts only one, so a party seen both ways is taken once.
            _call.PartyAdded += OnCall_PartyAdded;
            var root = call.Parties.FirstOrDefault(p => p.ParentParty == null);
            if (root != null)
                OnCall_PartyAdded(root);
        }

        public string CallId => _call.ObjectId;

        public IGroupCallParty CallParty => _callParty;

        public TimeSpan? QueuedTime => _callParty?.QueuedTime;

        /// <summary>
        /// Without a party, every permission is false and every action below does nothing.
        /// </summary>
        public bool AllowMakeCall => _callParty?.AllowMakeCall ?? false;
        public bool AllowBlindTransfer => _callParty?.AllowBlindTransfer ?? false;
        public bool AllowHoldCall => _callParty?.AllowHoldCall ?? false;
        public bool AllowUnholdCall => _callParty?.AllowUnholdCall ?? false;
        public bool AllowTransfer => _callParty?.AllowTransfer ?? false;
        public bool AllowPickCall => _callParty?.AllowPickCall ?? false;
        public bool AllowAcceptCall => _callParty?.AllowAcceptCall ?? false;
        public bool AllowAnswerCall => _callParty?.AllowAnswerCall ?? false;
        public bool AllowDisconnectCall => _callParty?.AllowDisconnectCall ?? false;
        public bool AllowSendDtmf => _callParty?.AllowSendDtmf ?? false;
        public bool AllowHandoff => _callParty?.AllowHandoff ?? false;
        public bool AllowConference => _callParty?.AllowConference ?? false;

        public void MakeCall(Uri destination) => _callParty?.MakeCall(destination);
        public void Hangup() => _callParty?.Hangup();
        public void Answer(WhisperOptions whisper = null) => _callParty?.Answer(whisper);
        public void ParkCall() => _callParty?.ParkCall();
        public void UnparkCall() => _callParty?.UnparkCall();
        public void PickCall() => _callParty?.PickCall();
        public void SendDtmf(string digit, bool enableUserFeedback) => _callParty?.SendDtmf(digit, enableUserFeedback);
        public void TransferTo(ICallPartyMember partyMemberDestination) => _callParty?.TransferTo(partyMemberDestination);
        public void BlindTransferTo(string destination) => _callParty?.BlindTransferTo(destination);
        public void CreateConference() => _callParty?.CreateConference();
        /// <summary>
        /// With no party, the null-conditional call yields null, and a completed task is returned
        /// instead.
        /// </summary>
        public Task StartRecordingAsync() => ((ICallMethods) _callParty)?.StartRecordingAsync() ?? Task.CompletedTask;
        public Task StopRecordingAsync() => ((ICallMethods) _callParty)?.StopRecordingAsync() ?? Task.CompletedTask;
        public Task SuspendRecordingAsync() => ((ICallMethods) _callParty)?.SuspendRecordingAsync() ?? Task.CompletedTask;
        public Task ResumeRecordingAsync() => ((ICallMethods) _callParty)?.ResumeRecordingAsync() ?? Task.CompletedTask;

        private void OnCall_PartyAdded(SPCallParty party)
        {
            // Only the first root party becomes the call party. Child parties and later roots are
            // ignored, and none is adopted after disposal.
            if (_callParty != null || party.ParentParty != null || _disposed)
                return;

            _callParty = new GroupCallParty(party);
            _callParty.PropertyChanged += OnCallParty_PropertyChanged;
            OnPropertyChanged(nameof(CallParty));
            OnPropertyChanged(nameof(QueuedTime));
        }

        /// <summary>
        /// The party's changes are the call's: its queued time and its permissions.
        /// </summary>
        private void OnCallParty_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only QueuedTime and the Allow properties are forwarded, under the same names this
            // class exposes.
            if (e.PropertyName == nameof(GroupCallParty.QueuedTime) || e.PropertyName.StartsWith("Allow", StringComparison.Ordinal))
                OnPropertyChanged(e.PropertyName);
        }

        public override string ToString() => $"GroupCall '{CallId}' {_callParty?.Address}";

        protected override void Dispose(bool disposing)
        {
            if (_disposed)
                return;
            // Set first, so a second Dispose does nothing and OnCall_PartyAdded no longer adopts a
            // party.
            _disposed = true;

            if (disposing)
            {
                // Handlers are removed before the party is disposed, so its last notifications do
                // not reach this call.
                _call.PartyAdded -= OnCall_PartyAdded;
                if (_callParty != null)
                {
                    _callParty.PropertyChanged -= OnCallParty_PropertyChanged;
                    _callParty.Dispose();
                }
            }

            base.Dispose(disposing);
        }
    }
}
