/*
 * Looks up fixed hotkey requirements for an action in a table built once in the constructor. Only
 * PickupCall has an entry, with GlobalOnly set and Control as the required modifier.
 */
using System.Collections.Generic;
using System.Windows.Input;
using LanbeNo.Ui.Infrastructure;

namespace LanbeNo.Ui.Services
{
    public class HotkeyActionValidator : IHotkeyActionValidator
    {
        private readonly IDictionary<HotkeyAction, HotkeyActionRequirement> _requirements;

        public HotkeyActionValidator()
        {
            _requirements = new Dictionary<HotkeyAction, HotkeyActionRequirement>
            {
                {
                    HotkeyAction.PickupCall, new HotkeyActionRequirement
                    {
                        GlobalOnly = true,
                        RequiredModifiers = ModifierKeys.Control
                    }
                }
            };
        }

        public HotkeyActionRequirement GetRequirements(HotkeyAction action)
        {
            // An action with no entry returns null instead of throwing, so callers must handle
            // null.
            return _requirements.TryGetValue(action, out HotkeyActionRequirement requirement) ? requirement : null;
        }
    }
}
