using Prism.Commands;

namespace ModuleMainWindow.Hotkeys
{
    /// <summary>
    /// An interface for the HotkeyConfigurationErrorViewModel
    /// </summary>
    public interface IHotkeyConfigurationErrorViewModel
    {
        /// <summary>
        /// Gets the OK command
        /// </summary>
        DelegateCommand OkCommand { get; }

        /// <summary>
        /// Gets the error message
        /// </summary>
        string ErrorMessage { get; }
    }
}
