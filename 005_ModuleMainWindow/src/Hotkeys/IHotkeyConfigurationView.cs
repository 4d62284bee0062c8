using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.Hotkeys
{
    /// <summary>
    /// The interface for the HotkeyConfigurationView
    /// </summary>
    public interface IHotkeyConfigurationView
    {
        /// <summary>
        /// Gets or sets the view model the hotkey configuration view binds to.
        /// </summary>
        IViewModel ViewModel { get; set; }
    }
}
