using System;
using System.Collections.Generic;
using System.IO;
using LanbeNo.Ui.Infrastructure.Helpers;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// The built-in themes and the custom ones found as .xaml files in the program's Themes
    /// folder, by configuration key.
    /// </summary>
    public static class Themes
    {
        public static readonly ThemeInfo DarkTheme = new ThemeInfo("dark", "Dark", "DarkTheme.xaml");

        public static readonly ThemeInfo LightTheme = new ThemeInfo("light", "Light", "LightTheme.xaml");

        public static ThemeInfo DefaultTheme => DarkTheme;

        /// <summary>
        /// Keys compare ignoring case, so "Dark" finds the dark theme.
        /// </summary>
        private static readonly Dictionary<string, ThemeInfo> All = new Dictionary<string, ThemeInfo>(StringComparer.InvariantCultureIgnoreCase)
        {
            { DarkTheme.ConfigurationKey, DarkTheme },
            { LightTheme.ConfigurationKey, LightTheme },
        };

        public static IEnumerable<string> AvailableKeys
        {
            get
            {
                // Returns a copy, so callers can enumerate while LoadCustomThemes adds keys.
                lock (All)
                    return new List<string>(All.Keys);
            }
        }

        /// <summary>
        /// The theme with the key, or null.
        /// </summary>
        public static ThemeInfo GetTheme(string key)
        {
            lock (All)
                return key != null && All.TryGetValue(key, out var theme) ? theme : null;
        }

        public static void LoadCustomThemes()
        {
            var folder = new DirectoryInfo(Path.Combine(AppInfo.GetApplicationDirectory().FullName, "Themes"));
            // Without the folder, only the built-in themes exist.
            if (!folder.Exists)
                return;
            lock (All)
            {
                foreach (var file in folder.GetFiles("*.xaml"))
                {
                    var name = Path.GetFileNameWithoutExtension(file.Name);
                    // The "custom:" prefix keeps custom keys apart from built-in ones. Loading
                    // again replaces themes with the same file name, but keeps themes whose file
                    // is gone.
                    All["custom:" + name] = new ThemeInfo("custom:" + name, name, file.FullName, true);
                }
            }
        }
    }
}
