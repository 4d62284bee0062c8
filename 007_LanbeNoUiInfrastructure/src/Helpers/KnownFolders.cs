using System;
using System.IO;
using System.Runtime.InteropServices;

namespace LanbeNo.Ui.Infrastructure.Helpers
{
    public enum KnownFolder
    {
        Downloads
    }

    /// <summary>
    /// The shell's known folders, which the user may have moved from their default places.
    /// </summary>
    public static class KnownFolders
    {
        private static readonly Guid DownloadsId = new Guid("374DE290-123F-4565-9164-39C4925E467B");

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out string pszPath);

        public static string GetPath(KnownFolder folder)
        {
            var id = DownloadsId; // Downloads is the only folder asked for
            if (SHGetKnownFolderPath(id, 0, IntPtr.Zero, out var path) == 0)
                return path;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), folder.ToString());
        }
    }
}
