using LanbeNo.Ui.Infrastructure.Helpers;

namespace ModuleMainWindow
{
    /// <summary>
    /// Flags to indicate what the MainWindow needs to do with focus
    /// </summary>
    public enum WindowFocusMode
    {
        /// <summary>
        /// No setting has been made
        /// </summary>
        NotSet = 0,

        /// <summary>
        /// Activate the window and bring it to the foreground
        /// </summary>
        ActivateAndFocus = 1,

        /// <summary>
        /// Raise the focus but do not take focus
        /// </summary>
        ActivateNoFocus = 2,

        /// <summary>
        /// Leave the window alone, don't move it, and don't change focus
        /// </summary>
        NoActivateNoFocus = 3
    }
}
