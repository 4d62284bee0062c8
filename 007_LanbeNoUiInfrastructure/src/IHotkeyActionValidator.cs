/*
 * Maps a HotkeyAction to the HotkeyActionRequirement it carries.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public interface IHotkeyActionValidator
    {
        HotkeyActionRequirement GetRequirements(HotkeyAction action);
    }
}
