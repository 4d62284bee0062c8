using System;
using System.Collections.Generic;
using LanbeNo.Ui.Infrastructure;
using Welnolin.Runtime.Platform;

namespace LanbeNo.Ui.Services
{
    /// <summary>
    /// A key combination bound to an action. Two hotkeys are equal when their keys, modifiers and
    /// scope are the same, whatever action they carry. Atom is the id of the platform hot key that
    /// registers it.
    /// </summary>
    public sealed class Hotkey : IHotkey
    {
        private string _displayName;

        public Hotkey(bool isGlobal, bool shiftKey, bool ctrlKey, bool altKey, bool winKey, uint virtualKeyCode, HotkeyAction action, string actionParameters)
        {
            IsGlobal = isGlobal;
            ShiftKey = shiftKey;
            CtrlKey = ctrlKey;
            AltKey = altKey;
            WinKey = winKey;
            VirtualKey = virtualKeyCode;
            // Key holds the code as a char, which keeps only its low 16 bits.
            Key = (char) virtualKeyCode;
            Action = action;
            ActionParameters = actionParameters;
        }

        public ushort Atom { get; internal set; }

        public HotkeyAction Action { get; }

        public string ActionParameters { get; }

        public string DisplayName
        {
            get => _displayName ?? ToString();
            set => _displayName = value;
        }

        public bool AltKey { get; set; }

        public bool CtrlKey { get; set; }

        public bool ShiftKey { get; set; }

        public bool WinKey { get; set; }

        public char Key { get; set; }

        public uint VirtualKey { get; set; }

        public bool IsGlobal { get; set; }

        public bool IsRegistered { get; set; }

        internal KeyModifier Modifiers =>
            (AltKey ? KeyModifier.Alt : KeyModifier.None) |
            (CtrlKey ? KeyModifier.Control : KeyModifier.None) |
            (ShiftKey ? KeyModifier.Shift : KeyModifier.None) |
            (WinKey ? KeyModifier.Command : KeyModifier.None);

        /// <summary>
        /// Action and parameters are not compared, so one key combination cannot be bound to two
        /// actions.
        /// </summary>
        public bool Equals(IHotkey other)
        {
            return other != null
                && other.AltKey == AltKey
                && other.CtrlKey == CtrlKey
                && other.ShiftKey == ShiftKey
                && other.WinKey == WinKey
                && other.VirtualKey == VirtualKey
                && other.IsGlobal == IsGlobal;
        }

        public override bool Equals(object obj) => Equals(obj as IHotkey);

        /// <summary>
        /// Equal hotkeys share key and modifiers, so they share a hash. IsGlobal is left out, so a
        /// global and a local hotkey can collide without being equal. The hash changes when the
        /// keys are changed.
        /// </summary>
        public override int GetHashCode() => (int) VirtualKey ^ ((int) Modifiers << 16);

        public override string ToString()
        {
            var parts = new List<string>();
            if (CtrlKey) parts.Add("Ctrl");
            if (AltKey) parts.Add("Alt");
            if (ShiftKey) parts.Add("Shift");
            if (WinKey) parts.Add("Win");
            // Modifiers come first in a fixed order, then the key named from the virtual key code.
            parts.Add(((KeyChar) VirtualKey).ToString());
            return string.Join("+", parts);
        }

        /// <summary>
        /// The form the hotkey is stored in: the flags, the key, the action and its parameters
        /// (last, as they may hold the separator).
        /// </summary>
        internal string ToSetting()
        {
            // Booleans are written as "True"/"False", which bool.Parse reads back. Null parameters
            // are written as empty.
            return string.Join("|", IsGlobal, ShiftKey, CtrlKey, AltKey, WinKey, VirtualKey, Action, ActionParameters ?? "");
        }

        internal static Hotkey FromSetting(string setting)
        {
            // The limit of 8 keeps any "|" inside the parameters in the last part: parameters
            // "a|b" come back whole as p[7].
            var p = setting?.Split(new[] { '|' }, 8);
            // A null setting or one with fewer parts throws FormatException. Parse errors throw
            // FormatException, ArgumentException or OverflowException; LoadHotkeys catches all
            // three.
            if (p?.Length != 8)
                throw new FormatException("not a hotkey: " + setting);
            return new Hotkey(bool.Parse(p[0]), bool.Parse(p[1]), bool.Parse(p[2]), bool.Parse(p[3]), bool.Parse(p[4]),
                uint.Parse(p[5]), (HotkeyAction) Enum.Parse(typeof(HotkeyAction), p[6]), p[7].Length == 0 ? null : p[7]);
        }
    }
}
