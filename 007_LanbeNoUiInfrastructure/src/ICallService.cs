using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Welnolin;
using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// The central call service that places, answers, transfers and tracks calls across devices and
    /// raises events for call changes.
    /// </summary>
    public interface ICallService : ILanbeNoService, IDisposable, INotifyPropertyChanged, IEnablable, IStartable

    {
        event EventHandler<NewCallEventArgs> NewCall;
        event EventHandler<CallEndedEventArgs> CallEnded;
        event EventHandler<EventArgs> CallsCleared;
        event EventHandler<ActiveCallChangedEventArgs> ActiveCallChanged;
        event EventHandler<ActiveCallPartyChangedEventArgs> ActiveCallPartyChanged;
        /// <summary>
        /// Raised while auto-answer runs after BeginAutoAnswer, so the UI can show its progress.
        /// </summary>
        event EventHandler<AutoAnswerProgressEventArgs> AutoAnswerProgress;

        DialerHistoryItem LastDialedNumber { get; }

        /// <summary>
        /// DTMF is addressed by call id here, unlike ICallMethods.SendDtmf, which acts on its own
        /// party.
        /// </summary>
        void SendDtmf(string callId, string digit, bool enableUserFeedback);

        /// <summary>
        ///     If successful, the specified call will become the active call.
        ///     destination: The destination string.
        ///     name: The name of the person/entity that will receive the call.
        /// </summary>
        bool MakeCall(string destination, string name = "");
        /// <summary>
        /// An overload taking a parsed PhoneNumber; the Boolean result reports whether placing the
        /// call succeeded.
        /// </summary>
        bool MakeCall(PhoneNumber phonenumber);

        Task<bool> MakeCallAsync(PhoneNumber phonenumber);

        Task<bool> MakeCallAsync(string destination, string name = "");

        /// <summary>
        /// The hangup, answer and park overloads take a call id, so the call to act on is found by
        /// that id.
        /// </summary>
        void HangupCall(string callId);

        void AnswerCall(string callId);

        void ParkCall(string callId);

        /// <summary>
        /// Retrieve and send-to-mobile take no call id, so they act on the service's own current
        /// call.
        /// </summary>
        Task RetrieveCallAsync();

        Task SendCallToMobileAsync();

        bool AllowsMoveCall { get; }

        void BeginAutoAnswer();

        /// <summary>
        ///     This is a call transfer to a destination
        /// </summary>
        Task<bool> BlindCallTransferAsync(string callId, string destination, string name, string objectId);
        /// <summary>
        ///     This is a call transfer to a destination from a orginization list of users
        /// </summary>
        Task<bool> BlindCallTransferAsync(string callId, string partyId, string destination, string name, string objectId);

        /// <summary>
        /// NumberOfCalls is a count, while Calls hands out a List that callers may hold on to.
        /// </summary>
        int NumberOfCalls { get; }
        bool HasRingingCallPartyMembers { get; }

        /// <summary>
        /// Returns the parties available to act on, and GetActiveParty returns the one currently
        /// active.
        /// </summary>
        IList<ICallPartyMember> GetAvailableMembers();

        ICallPartyMember GetActiveParty();

        /// <summary>
        ///     True if there is a current active call
        /// </summary>
        bool HaveActiveCall { get; }

        /// <summary>
        ///     The current active call or null if none
        /// </summary>
        ICall ActiveCall { get; }

        /// <summary>
        ///     Find call object across all devices
        /// </summary>
        ICall GetCallWithId(string callId);

        List<ICall> Calls { get; }

        /// <summary>
        /// Gives the whisper options that Answer accepts.
        /// </summary>
        WhisperOptions GetWhisperConfiguration();

        Task<bool> LoadShortcodesAsync();

        IEnumerable<IShortcode> Shortcodes { get; }
    }
}
