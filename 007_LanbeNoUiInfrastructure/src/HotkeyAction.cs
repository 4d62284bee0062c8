namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Available HotkeyActions
    /// </summary>
    public enum HotkeyAction
    {
        /// <summary>
        /// Show Settings Page
        /// </summary>
        ShowSettings,
        
        /// <summary>
        /// Answer Call
        /// </summary>
        AnswerCall,
       
        /// <summary>
        /// Hangup Call
        /// </summary>
        HangupCall,

        /// <summary>
        /// Mute Call
        /// </summary>
        MuteCall,

        /// <summary>
        /// Record Call
        /// </summary>
        RecordCall,

        /// <summary>
        /// Park Call
        /// </summary>
        ParkCall,

        /// <summary>
        /// Focus search field
        /// </summary>
        FocusSearchFilter,

        /// <summary>
        /// Show current Hotkeys
        /// </summary>
        PreviewHotkeys,

        /// <summary>
        /// Activates the PMSP-UI Button with the given Key(Only for DTMF-Interal)
        /// </summary>
        ActivateUiButton,

        /// <summary>
        /// Will copy a phone number to the clipboard
        /// </summary>
        CopyPhoneNumberToClipboard,

        /// <summary>
        /// Will copy the phone number of the most recent CallParty to the clipboard
        /// </summary>
        CopyActivePartPhoneNumberToClipboard,

        /// <summary>
        /// Will answer call with echo canceller on
        /// </summary>
        AnswerCallWithWhisper,

        /// <summary>
        /// Values are implicit and start with ShowSettings at 0, which makes this 12. Inserting or
        /// reordering members changes the numbers of every later member.
        /// </summary>
        InsertDebugTag,

        CopyPhoneNumberToClipboardAndDial,

        NavigateTo,

        PickupCall,

        ToggleButtonHotkeyVisibility
    }
}
