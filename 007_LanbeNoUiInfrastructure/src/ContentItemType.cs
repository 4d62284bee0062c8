namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Different types of content items used within content services.
    /// </summary>
    public enum ContentItemType
    {
        /// <summary>
        /// The content item type is unknown to the application.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Corresponds to an item found in the users directory.
        /// </summary>
        Outlook,

        /// <summary>
        /// Corresponds to an item found in the users 'buddy list'.
        /// </summary>
        Buddy,

        /// <summary>
        /// Corresponds to an activity found in the users list of activities.
        /// </summary>
        Activity,

        /// <summary>
        /// Corresponds to an activity button found in the users list of buttons.
        /// </summary>
        ActivityButton,

        /// <summary>
        /// Corresponds to an activity template.
        /// </summary>
        ActivityTemplate,

        /// <summary>
        /// Corresponds to a call history item found in the users call history list.
        /// </summary>
        History,

        /// <summary>
        /// Corresponds to an active call with another party.
        /// </summary>
        Call,

        /// <summary>
        /// Corresponds to header view section of a list.
        /// </summary>
        HeaderView,

        /// <summary>
        /// Corresponds to the header of an item in a header view.
        /// </summary>
        Header,

        /// <summary>
        /// Corresponds to the item view of an item in a header view.
        /// </summary>
        ItemView,

        /// <summary>
        /// Corresponds to a voicemail item.
        /// </summary>
        VoiceMail,

        /// <summary>
        /// Corresponds to a voicemail SubView item.
        /// </summary>
        VoicemailView,

        /// <summary>
        /// Corresponds to a recorded call item.
        /// </summary>
        CallRecording,

        /// <summary>
        /// Corresponds to a recorded call subview item.
        /// </summary>
        CallRecordingView,
        
        /// <summary>
        /// Corresponds to a group entity
        /// </summary>
        Group,

        /// <summary>
        /// Corresponds to a group subview item
        /// </summary>
        GroupView,

        /// <summary>
        /// Corresponds to a group member subview item
        /// </summary>
        GroupMemberView,

        /// <summary>
        /// Corresponds to a route entity
        /// </summary>
        Route,

        /// <summary>
        /// Corresponds to a route subview item
        /// </summary>
        RouteView,

        /// <summary>
        /// Corresponds to a user entity
        /// </summary>
        User,

        /// <summary>
        /// Corresponds to a call party member entity
        /// </summary>
        CallPartyMember,
        
        /// <summary>
        /// Corresponds to a group mode entity
        /// </summary>
        GroupMode,

        /// <summary>
        /// Corresponds to a Shortcode
        /// </summary>
        Shortcode,

        /// <summary>
        /// Corresponds to a TelephonyGroupSnapshot
        /// </summary>
        TelephonyGroupSnapshot,

        /// <summary>
        /// Corresponds to a PlannedCall
        /// </summary>
        PlannedCall,

        /// <summary>
        /// The content item corresponding to a <see cref="IHealthItem"/>
        /// </summary>
        HealthItem,

        Alert,

        Appointment,

        Attachment,

        CustomUI,

        GroupMember,

        LiveRecording,

        MainWindow,

        Presence
    }

}
