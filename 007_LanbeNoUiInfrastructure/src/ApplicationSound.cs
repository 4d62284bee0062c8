namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// List of Sounds used
    /// </summary>
    public enum ApplicationSound
    {
        /// <summary>
        /// No sound
        /// </summary>
        None = 0,

        /// <summary>
        /// Generic Alert Sound
        /// </summary>
        Generic,

        /// <summary>
        /// Sound played for incoming calls
        /// </summary>
        IncomingCall,

        /// <summary>
        /// Sound Played for chat sessions
        /// </summary>
        IncomingChat,

        /// <summary>
        /// Conference Member Joined Sound
        /// </summary>
        ConferenceJoin,

        /// <summary>
        /// Conference Member Left Sound
        /// </summary>
        ConferenceLeave,

        /// <summary>
        /// Sound when logging on
        /// </summary>
        Login,

        /// <summary>
        /// Sound when logging off
        /// </summary>
        Logout,

        /// <summary>
        /// For a callend in the current state
        /// </summary>
        Disconnect,

        /// <summary>
        /// For a call being initiated
        /// </summary>
        OutboundCall,

        /// <summary>
        /// For failure of an outbound call
        /// </summary>
        CallFailure,

        /// <summary>
        /// For busy call destination
        /// </summary>
        CallBusy,

        /// <summary>
        /// For Dtmf tones to be played
        /// </summary>
        CallDtmf,

        DisconnectRefused
    }

}
