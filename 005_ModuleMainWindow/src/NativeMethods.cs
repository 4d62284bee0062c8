/*
 * Declares user32 calls for WPF windows: reading and writing window styles, and reading the cursor
 * position. DisableButtons takes a WPF window's HWND and clears WS_SYSMENU from its style, which
 * removes the title-bar system menu together with its caption buttons.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace ModuleMainWindow
{
    static class NativeMethods
    {
        [DllImport("user32.dll")]
        internal static extern int SetWindowLong(
            IntPtr hwnd,
            int index,
            int value);

        [DllImport("user32.dll")]
        internal static extern int GetWindowLong(
            IntPtr hwnd,
            int index);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool GetCursorPos(out POINT lpPoint);

        /// <summary>
        /// Sequential layout matches the Win32 POINT of two 32-bit integers that GetCursorPos
        /// fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct POINT
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// How a new call makes the call window flash: window and taskbar, taskbar only, or not.
        /// </summary>
        internal enum FlashModes
        {
            FlashAll,
            FlashTrayOnly,
            FlashDisabled
        }

        const int GWL_STYLE = -16;
        const int WS_SYSMENU = 0x00080000;

        /// <summary>
        /// The handle is zero until the window's HWND has been created, so this belongs in
        /// SourceInitialized or later.
        /// </summary>
        internal static void DisableButtons(this Window window)
        {
            IntPtr hwnd = new WindowInteropHelper(window).Handle;

            int style = GetWindowLong(hwnd, GWL_STYLE);
            SetWindowLong(hwnd, GWL_STYLE, style & ~WS_SYSMENU);
        }
    }

}
