/*
 * Key codes stored as uint; values in the gaps between names can still be cast in.
 */
namespace Welnolin.Runtime.Platform
{
    public enum KeyChar : uint
    {
        Null = 0,

        Backspace = 0x08,
        /// <summary>
        /// Tab follows Backspace, so Tab is 0x09.
        /// </summary>
        Tab,
        Enter = 0x0D,

        Escape = 0x1B,

        Space = 0x20,
        Home = 0x24,
        /// <summary>
        /// Left follows Home at 0x25, then Up 0x26, Right 0x27 and Down 0x28.
        /// </summary>
        Left,
        Up,
        Right,
        Down,

        Insert = 0x2D,
        Delete,
        Help,
        /// <summary>
        /// Digit0 to Digit9 run from 0x30 to 0x39, the ASCII codes of '0' to '9'.
        /// </summary>
        Digit0,
        Digit1,
        Digit2,
        Digit3,
        Digit4,
        Digit5,
        Digit6,
        Digit7,
        Digit8,
        Digit9,

        A = 0x41,
        /// <summary>
        /// The letters run from 0x41 to 0x5A, matching ASCII 'A' to 'Z', so (char)KeyChar.Q == 'Q'.
        /// </summary>
        B,
        C,
        D,
        E,
        F,
        G,
        H,
        I,
        J,
        K,
        L,
        M,
        N,
        O,
        P,
        Q,
        R,
        S,
        T,
        U,
        V,
        W,
        X,
        Y,
        Z,

        F1 = 0x70,
        /// <summary>
        /// F1 is 0x70, so F24 ends at 0x87.
        /// </summary>
        F2,
        F3,
        F4,
        F5,
        F6,
        F7,
        F8,
        F9,
        F10,
        F11,
        F12,
        F13,
        F14,
        F15,
        F16,
        F17,
        F18,
        F19,
        F20,
        F21,
        F22,
        F23,
        F24
    }
}
