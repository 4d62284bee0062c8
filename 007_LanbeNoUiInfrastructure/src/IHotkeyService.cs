using System;
using System.Collections.Generic;
using System.Windows;
using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Owns the hotkey list and reports detected hotkeys through HotkeyDetected.
    /// </summary>
    public interface IHotkeyService : IDisposable
    {
        /// <summary>
        /// Gets/sets the window that needs to process messages coming from the message bus.
        /// </summary>
        Window Window { get; set; }

        /// <summary>
        /// Raised only while HotkeyDetectionEnabled is true.
        /// </summary>
        event EventHandler<HotkeyDetectedEventArgs> HotkeyDetected;

        IEnumerable<IHotkey> Hotkeys { get; }

        /// <summary>
        /// Adds a Hotkey without registering it.
        /// </summary>
        /// <param name="hotkey"></param>
        /// <returns></returns>
        bool AddHotkey(IHotkey hotkey);

        /// <summary>
        /// Builds a hotkey from modifier flags and a virtual key code, then adds it the same way as
        /// the overload above.
        /// </summary>
        bool AddHotkey(bool isGlobal, bool shiftKey, bool ctrlKey, bool altKey, bool winKey, uint virtualKeyCode, HotkeyAction action, string actionParameters);

        /// <summary>
        /// Returns whether the hotkey was found and removed.
        /// </summary>
        bool RemoveHotkey(IHotkey hotkey);

        /// <summary>
        /// Saves the hotkeys to the service configuration.
        /// </summary>
        void SaveHotkeys();

        /// <summary>
        /// Gets / sets wheter hotkeys can be detected or not.
        /// </summary>
        bool HotkeyDetectionEnabled { get; set; }

        /// <summary>
        /// Turns on the hotkey bound to this action. The optional parameter narrows which binding
        /// is meant when an action takes parameters.
        /// </summary>
        bool ActivateHotkey(HotkeyAction action, object parameter = null);

        /// <summary>
        /// Mirror of ActivateHotkey, with the same parameter matching.
        /// </summary>
        bool DeActivateHotkey(HotkeyAction action, object parameter = null);

        /// <summary>
        /// Used to check an action's requirements before a hotkey is bound to it.
        /// </summary>
        IHotkeyActionValidator Validator { get; }
    }
}
