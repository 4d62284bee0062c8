/*
 * Exposes a settable view model for a hotkey item view.
 */
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.Hotkeys
{
    public interface IHotkeyItemView
    {
        IViewModel ViewModel { get; set; }
    }
}
