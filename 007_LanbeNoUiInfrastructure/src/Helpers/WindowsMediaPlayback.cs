using System;
using System.Runtime.InteropServices;

namespace LanbeNo.Ui.Infrastructure.Helpers
{
    /// <summary>
    /// Controls whichever media player listens to the keyboard's media keys.
    /// </summary>
    public static class WindowsMediaPlayback
    {
        private const byte VK_MEDIA_PLAY_PAUSE = 0xB3;
        private const uint KEYEVENTF_KEYUP = 0x0002;

        [DllImport("user32.dll")]
        private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

        /// <summary>
        /// Presses and releases the play/pause media key.
        /// </summary>
        public static void PlayPause()
        {
            keybd_event(VK_MEDIA_PLAY_PAUSE, 0, 0, UIntPtr.Zero);
            keybd_event(VK_MEDIA_PLAY_PAUSE, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
        }
    }
}
