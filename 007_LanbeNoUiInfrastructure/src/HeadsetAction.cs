namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Different Actions triggered over the headset
    /// </summary>
    public enum HeadsetAction
    {
        /// <summary>
        /// The headset button has generally been pressed
        /// </summary>
        Button,
        
        /// <summary>
        /// The talk button of the headset has been pressed
        /// </summary>
        TalkButton,

        /// <summary>
        /// The answer button of the headset has been pressed
        /// </summary>
        AnswerButton,
        
        /// <summary>
        /// The volume up button of the headset has been pressed
        /// </summary>
        VolumeUp,

        /// <summary>
        /// The volume down button of the headset has been pressed
        /// </summary>
        VolumeDown,

        /// <summary>
        /// The mute button of the headset has been enabled
        /// </summary>
        MuteActivated,

        /// <summary>
        /// The mute button of the headset has been disabled 
        /// </summary>
        MuteDeactivated,

        /// <summary>
        /// A mute button change on the headset has been triggered
        /// </summary>
        MuteToggle,

        /// <summary>
        /// The park button of the headset has been pressed
        /// </summary>
        ParkButton,

        /// <summary>
        /// The unpark button of the headset has been pressed
        /// </summary>
        UnparkButton,

        /// <summary>
        /// The hangup button of the headset has been pressed
        /// </summary>
        HangupButton,

        /// <summary>
        /// The redial button of the headset has been pressed
        /// </summary>
        RedialButton,

        /// <summary>
        /// Unsupported Action event
        /// </summary>
        Unsupported,

        Flash,

        DialPressed,

        DetectCall,

        ChannelAudioToHp,

        ChannelAudioToHs
    }
}
