using System.IO;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// A colour theme: the key stored in the settings, the name shown, and its file, which for a
    /// built-in theme lies in the program and for a custom theme on disk.
    /// </summary>
    public class ThemeInfo
    {
        public ThemeInfo(string configurationKey, string displayName, string filename, bool isCustom = false)
        {
            ConfigurationKey = configurationKey;
            DisplayName = displayName;
            Filename = filename;
            IsCustom = isCustom;
        }

        public string ConfigurationKey { get; }

        public string DisplayName { get; }

        public string Filename { get; }

        public bool IsCustom { get; }

        /// <summary>
        /// The theme file on disk, or null when it is missing.
        /// </summary>
        public FileInfo LoadThemeFile()
        {
            var file = new FileInfo(Filename);
            return file.Exists ? file : null;
        }

        public override string ToString() => DisplayName;
    }
}
