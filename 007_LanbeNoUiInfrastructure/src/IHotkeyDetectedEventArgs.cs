/*
 * Carries the HotkeyAction that a detected hotkey maps to.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public interface IHotkeyDetectedEventArgs
    {
        HotkeyAction Action { get; }
    }
}
