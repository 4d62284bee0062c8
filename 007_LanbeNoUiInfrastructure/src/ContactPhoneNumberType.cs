namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Different types of phone numbers for contacts.
    /// </summary>
    public enum ContactPhoneNumberType
    {
        /// <summary>
        /// Corresponds to a phone number as the users assistant.
        /// </summary>
        Assistant = 0,

        /// <summary>
        /// Corresponds to a phone number as the users business phone.
        /// </summary>
        Business = 1,

        /// <summary>
        /// Corresponds to a phone number for a second business contact.
        /// </summary>
        Business2 = 2,

        /// <summary>
        /// Corresponds to a callback phone number for the user, when not in the office.
        /// </summary>
        Callback = 3,

        /// <summary>
        /// Corresponds to a phone number as the users car or mobile phone number.
        /// </summary>
        Car = 4,

        /// <summary>
        /// Corresponds to the main phone number for the users company.
        /// </summary>
        CompanyMain = 5,

        /// <summary>
        /// Corresponds to the phone number for the users home.
        /// </summary>
        Home = 6,

        /// <summary>
        /// Corresponds to a secondary phone number for the users home.
        /// </summary>
        Home2 = 7,

        /// <summary>
        /// Corresponds to the users private mobile phone number.
        /// </summary>
        Mobile = 8,

        /// <summary>
        /// Indicates a phone number of an unspecified type.
        /// </summary>
        Other = 9,

        /// <summary>
        /// Corresponds to the users primary phone number.
        /// </summary>
        Primary = 10,

        /// <summary>
        /// Corresponds to a phone number for a pager.
        /// </summary>
        Radio = 11,

        /// <summary>
        /// Corresponds to a phone number for the hearing impaired.
        /// </summary>
        TTYTDD = 12,

        /// <summary>
        /// Values 0 to 12 sit exactly 100 below the matching ActionDataType members, for example
        /// Primary 10 and 110. EMail breaks that pattern: it carries 1101, the same value as
        /// ActionDataType.Email, so adding 100 does not map it.
        /// </summary>
        EMail = 1101,

        Pager = 13,

        PhoneNumber = 14
    }
}
