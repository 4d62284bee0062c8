/*
 * Describes one hotkey: its modifier flags, its character and virtual-key code, the HotkeyAction
 * and parameter string it triggers, and its global and registered flags. Equality comes from
 * IEquatable.
 */
using System;

namespace LanbeNo.Ui.Infrastructure
{
    public interface IHotkey : IEquatable<IHotkey>
    {
        ushort Atom { get; }

        HotkeyAction Action { get; }

        string ActionParameters { get; }

        string DisplayName { get; set; }

        bool AltKey { get; set; }

        bool CtrlKey { get; set; }

        bool ShiftKey { get; set; }

        bool WinKey { get; set; }

        char Key { get; set; }

        uint VirtualKey { get; set; }

        bool IsGlobal { get; set; }

        bool IsRegistered { get; set; }
    }
}
