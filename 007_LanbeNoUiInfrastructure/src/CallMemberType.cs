namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Helper-Enum for call member types
    /// </summary>
    public enum CallMemberType
    {
        /// <summary>
        /// Type is currently unknown
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Indicates a single local user (LanbeNo User)
        /// </summary>
        SingleUser = 1,

        /// <summary>
        /// Indicates a GroupMode (Phone System Group)
        /// </summary>
        Group = 2,

        /// <summary>
        /// Indicates a VoiceMail for the LanbeNo Userr / CallRecording for Admins
        /// </summary>
        Voicemail = 3,

        /// <summary>
        /// Indicates a Conference of multiple members
        /// </summary>
        Conference = 4,

        UserAgent
    }

}
