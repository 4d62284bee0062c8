namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Different possible dynamic fiels provided as part of Action items
    /// </summary>
    public enum DynamicfieldDataType
    {
        /// <summary>
        /// The dynamic field is unknown
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Dynamic field is corresponding to a phone number
        /// </summary>
        Phonenumber,

        /// <summary>
        /// Dynamic field is corresponding t an email address
        /// </summary>
        EmailAddress,

        /// <summary>
        /// Dynamic field is corresponding to an IM address
        /// </summary>
        IMAddress,

        /// <summary>
        /// Dynamic field is corresponding to a search text
        /// </summary>
        SearchText,

        image
    }

}
