/*
 * Flags with a left and a right bit for each modifier; each combined name has both bits set.
 */
using System;

namespace Welnolin.Runtime.Platform
{
    [Flags]
    public enum KeyModifier
    {
        None = 0,

        LeftAlt = 0x01,
        RightAlt = 0x02,
        /// <summary>
        /// Alt is 0x03, so HasFlag(Alt) is true only when both Alt keys are held; test (m &amp;
        /// KeyModifier.Alt) != 0 to match either key.
        /// </summary>
        Alt = LeftAlt | RightAlt,

        LeftControl = 0x04,
        RightControl = 0x08,
        Control = LeftControl | RightControl,

        LeftShift = 0x10,
        RightShift = 0x20,
        Shift = LeftShift | RightShift,

        LeftCommand = 0x40,
        RightCommand = 0x80,
        Command = LeftCommand | RightCommand,

        LeftWindows = 0x100,
        RightWindows = 0x200,
        Windows = LeftWindows | RightWindows,

        Fn = 0x400
    }
}
