namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Enum for differentiation between divert destination types
    /// </summary>
    public enum DivertDestinationType
    {
        /// <summary>
        /// Indicating voicemail
        /// </summary>
        Voicemail,

        /// <summary>
        /// Indicating a specific destination, which should be set as text
        /// </summary>
        Specific,

        /// <summary>
        /// Indicating it ownAddress
        /// </summary>
        OwnAddress,

        DynamicField,

        AddToMenu
    }

}
