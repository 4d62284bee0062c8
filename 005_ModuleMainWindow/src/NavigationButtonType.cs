using LanbeNo.Ui.Infrastructure.Helpers;

namespace ModuleMainWindow
{
    /// <summary>
    /// The UI Button type, specifies the context button is to launch.
    /// </summary>
    public enum NavigationButtonType
    {
        /// <summary>
        /// Divert
        /// </summary>
        Divert = 1,

        /// <summary>
        /// Activities
        /// </summary>
        Activities = 2,

        /// <summary>
        /// Call History
        /// </summary>
        CallHistory = 3,

        /// <summary>
        /// Colleagues
        /// </summary>
        Colleagues = 4,

        /// <summary>
        /// Contacts
        /// </summary>
        Contacts = 5,

        /// <summary>
        /// Hotkeys
        /// </summary>
        Hotkeys = 6,

        /// <summary>
        /// Voicemail
        /// </summary>
        Voicemail = 7,

        /// <summary>
        /// CallRecordings
        /// </summary>
        CallRecordings = 8,

        /// <summary>
        /// Groups
        /// </summary>
        Groups = 9,

        /// <summary>
        /// Routes
        /// </summary>
        Routes = 10,

        /// <summary>
        /// Logout
        /// </summary>
        Logout = 11,

        /// <summary>
        /// Update
        /// </summary>
        Update = 12,

        /// <summary>
        /// Settings
        /// </summary>
        Settings = 13,

        /// <summary>
        /// Help
        /// </summary>
        Help = 14,

        /// <summary>
        /// PlannedCalls
        /// </summary>
        PlannedCalls = 15,

        /// <summary>
        /// Health
        /// </summary>
        Health = 16,
    }
}
