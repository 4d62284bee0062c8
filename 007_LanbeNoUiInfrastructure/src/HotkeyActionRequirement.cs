using System.Windows.Input;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// What a hotkey bound to an action must satisfy: whether it has to be a global hotkey, and
    /// the modifier keys it has to include.
    /// </summary>
    public class HotkeyActionRequirement
    {
        public bool GlobalOnly { get; set; }

        public ModifierKeys RequiredModifiers { get; set; }
    }
}
