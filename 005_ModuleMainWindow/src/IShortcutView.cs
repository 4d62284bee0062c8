using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    /// <summary>
    /// The interface for the ShortcutView
    /// </summary>
    public interface IShortcutView
    {
        /// <summary>
        /// Gets or sets the view model the shortcut view binds to.
        /// </summary>
        IViewModel ViewModel { get; set; }
    }
}
