using System.Windows;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    /// <summary>
    /// Used by child views to be able to access the current views
    /// </summary>
    public interface INavigationContext
    {
        /// <summary>
        /// Gets the window
        /// </summary>
        /// <returns>The window.</returns>
        Window GetWindow();
    }
}
