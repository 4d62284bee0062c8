namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Labels indicating the various types of phone numbers for a user.
    /// </summary>
    public enum ActionDataType {
		/// <summary>
		/// No phone number of a sepcial type.
		/// </summary>
		None = 0,

		/// <summary>
		/// The Assistant Phone Number
		/// </summary>
		Assistant = 100,

		/// <summary>
		/// The Office Phone Number
		/// </summary>
		Business = 101,

		/// <summary>
		/// A Second Office Phone Number
		/// </summary>
		/// <remarks>Note that this field is not supported in Outllook.</remarks>
		Business2 = 102,

        /// <summary>
        /// The Callback Phone Number
        /// </summary>
        Callback = 103,

        /// <summary>
        /// The Mobile / Car Phone Number
        /// </summary>
        Car = 104,

        /// <summary>
        /// The Main Phone Number of the Company
        /// </summary>
        CompanyMain = 105,

        /// <summary>
        /// The Home Phone Number
        /// </summary>
        Home = 106,

        /// <summary>
        /// A Second Home Phone Number
        /// </summary>
        Home2 = 107,

        /// <summary>
        /// The Mobile Phone Number
        /// </summary>
        Mobile = 108,

        /// <summary>
        /// Private / Internal Phone Number
        /// </summary>
        Other = 109,

        /// <summary>
        /// Public / Offical Phone Number
        /// </summary>
        Primary = 110,

        /// <summary>
        /// The Pager Phone Number
        /// </summary>
        Radio = 111,

        /// <summary>
        /// The Phone Number for the hearing impaired
        /// </summary>
        TTYTDD = 112,

        /// <summary>
        /// Extension number
        /// </summary>
        Extension = 1000,

        /// <summary>
        /// Number with no title available
        /// </summary>
        CallableNoTitle = 1001,

        /// <summary>
        /// Email address
        /// </summary>
        Email = 1101,

        /// <summary>
        /// Delete the activity
        /// </summary>
        DeleteActivity = 1102,

        /// <summary>
        /// Edit the activity
        /// </summary>
        EditActivity = 1103,

        /// <summary>
        /// Create an activity from existing activity
        /// </summary>
        CreateActivity = 1104,

        /// <summary>
        /// Create an activity from existing activity
        /// </summary>
        CreateActivityNoTitle = 1105,

        /// <summary>
        /// Show user information
        /// </summary>
        ShowUserInfo = 1106,

        /// <summary>
        /// Search Text to be used by the search service
        /// </summary>
        SearchText = 1107,

        /// <summary>
        /// Remove the user from the buddy list
        /// </summary>
        RemoveBuddy = 1108,

        /// <summary>
        /// Add the user to the buddy list
        /// </summary>
        AddBuddy = 1109,

        /// <summary>
        /// Remove the call transfer from history
        /// </summary>
        RemoveCallTransferHistory = 1110,

        /// <summary>
        /// Create a Quickbutton from existing activity
        /// </summary>
        CreateQuickbutton = 1111,

        /// <summary>
        /// Delete a history element
        /// </summary>
        DeleteHistory = 1112,

        /// <summary>
        /// Call to be picked
        /// </summary>
        PickCall = 1113,

        /// <summary>
        /// Send an instant message
        /// </summary>
        SendIM = 1114,

        /// <summary>
        /// Send an instant message
        /// </summary>
        SendIMNoTitle = 1115,

        /// <summary>
        /// Copy text to the clipboard
        /// </summary>
        CopyToClipboard = 1116,

		Invalid = -1,

		PersonCompany = 113,

		PersonFull = 1201,

		PersonFirstname = 1202,

		PersonLastname = 1203,

		PersonDepartment = 1204,

		PersonJobTitle = 1205,

		PersonOffice = 1206,

		PersonLocation = 1207,

		PersonNickname = 1208,

		Shortcut = 1209,

		ChatGroup = 1210,

		NewFlow = 1211,

		DataLast = CallableNoTitle
    }

}
