using System;
using System.IO;
using System.Reflection;
using Welnolin;

namespace LanbeNo.Ui.Infrastructure.Helpers
{
    /// <summary>
    /// Where the program and its user files live.
    /// </summary>
    public static class AppInfo
    {
        /// <summary>
        /// The folder of the running program.
        /// </summary>
        public static DirectoryInfo GetApplicationDirectory()
        {
            var location = (Assembly.GetEntryAssembly() ?? typeof(AppInfo).Assembly).Location;
            return new DirectoryInfo(Path.GetDirectoryName(location));
        }

        /// <summary>
        /// The user's folder for imported whisper messages, made when missing.
        /// </summary>
        public static DirectoryInfo GetWhisperMediaDirectory()
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Platform.Current.Settings.ApplicationName, "Whisper");
            return Directory.CreateDirectory(path);
        }
    }
}
