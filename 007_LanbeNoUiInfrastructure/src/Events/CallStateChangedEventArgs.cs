namespace LanbeNo.Ui.Infrastructure.Events
{
    using System;
    using Welnolin.LanbeNo.Softphone;
    /// <summary>
    /// A change of a call party's state. The short form takes the states from the party as
    /// they are when the event is made.
    /// </summary>
    public class CallStateChangedEventArgs : EventArgs
    {
        public CallStateChangedEventArgs(ICall call, ICallPartyMember partyMember)
            : this(call, partyMember, partyMember?.CallState ?? SPCallState.Unknown, partyMember?.OldCallState ?? SPCallState.Unknown, partyMember?.DisconnectCause ?? SPCallDisconnectCause.Normal)
        {
        }

        private CallStateChangedEventArgs(ICall call, ICallPartyMember partyMember, SPCallState newCallState, SPCallState oldCallState, SPCallDisconnectCause disconnectCause)
        {
            Call = call;
            PartyMember = partyMember;
            NewCallState = newCallState;
            OldCallState = oldCallState;
            DisconnectCause = disconnectCause;
        }

        public static CallStateChangedEventArgs CreateEventArgs(ICall call, ICallPartyMember partyMember, SPCallState newCallState, SPCallState oldCallState, SPCallDisconnectCause disconnectCause)
            => new CallStateChangedEventArgs(call, partyMember, newCallState, oldCallState, disconnectCause);

        /// <summary>
        /// The party is leaving: the new state is Disconnected and the party's current state is the old one.
        /// </summary>
        public static CallStateChangedEventArgs CreateDisconnectingEventArgs(ICall call, ICallPartyMember partyMember)
            => new CallStateChangedEventArgs(call, partyMember, SPCallState.Disconnected, partyMember?.CallState ?? SPCallState.Unknown, partyMember?.DisconnectCause ?? SPCallDisconnectCause.Normal);

        public ICall Call { get; }

        public ICallPartyMember PartyMember { get; }

        public SPCallState NewCallState { get; }

        public SPCallState OldCallState { get; }

        public SPCallDisconnectCause DisconnectCause { get; }

        /// <summary>
        /// True when the party has left the call.
        /// </summary>
        public bool IsDisconnecting => NewCallState == SPCallState.Disconnected;
    }
}
