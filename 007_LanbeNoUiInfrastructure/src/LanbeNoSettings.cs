using System;
using System.Reflection;
using Microsoft.Win32;
using Welnolin;
using Welnolin.IO;
using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// The client's settings, kept in the platform's configuration storage: a key names a
    /// section, a name a value in it. Every change is written through and raises SettingChanged.
    /// </summary>
    public class LanbeNoSettings : ILanbeNoSettings
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public static event EventHandler<SettingChangedEventArgs> SettingChanged;

        private static PlatformConfiguration Configuration => Platform.Current.Configuration;

        public static T GetSetting<T>(string key, string name, T defaultValue = default(T))
        {
            // If TryGetValue finds nothing, defaultValue is returned.
            return Configuration.GetSubSection(key).TryGetValue(name, out T value) ? value : defaultValue;
        }

        public static void SaveSetting<T>(string key, string name, T value)
        {
            Configuration.GetSubSection(key).Set(name, value);
            // Writes before notifying. WriteAsync is not awaited, so the file write may still be
            // running when handlers see the change.
            Write();
            SettingChanged?.Invoke(null, new SettingChangedEventArgs(key, name, SettingStateChange.StoredValue, value));
        }

        public static void DeleteSetting(string key, string name)
        {
            if (Configuration.GetSubSection(key).Remove(name))
                Write();
            // SettingChanged is raised even when nothing was removed; only the write is skipped.
            SettingChanged?.Invoke(null, new SettingChangedEventArgs(key, name, SettingStateChange.RemovedValue));
        }

        /// <summary>
        /// Removes the whole section.
        /// </summary>
        public static void DeleteSetting(string key)
        {
            // Only a ConfigurationStorage can drop a whole section; otherwise nothing is removed
            // or written. The event still fires either way, with a null name.
            if ((Configuration as ConfigurationStorage)?.RemoveSubSection(key) == true)
                Write();
            SettingChanged?.Invoke(null, new SettingChangedEventArgs(key, null, SettingStateChange.RemovedValue));
        }

        private static void Write()
        {
            (Configuration as ConfigurationStorage)?.WriteAsync();
        }

        private static string ApplicationName => Platform.Current.Settings.ApplicationName;

        private static string ExecutablePath => Assembly.GetEntryAssembly()?.Location;

        public static bool IsApplicationRegisterdForStartWithWindows()
        {
            // Only whether a value exists under the application name counts, not which path it
            // holds.
            using (var run = Registry.CurrentUser.OpenSubKey(RunKeyPath))
                return run?.GetValue(ApplicationName) != null;
        }

        public static void RegisterApplicationForStartWithWindows(bool enable)
        {
            using (var run = Registry.CurrentUser.CreateSubKey(RunKeyPath))
            {
                // The path is quoted so a path with spaces stays one command. Disabling tolerates
                // a value that is already missing.
                if (enable)
                    run.SetValue(ApplicationName, "\"" + ExecutablePath + "\"");
                else
                    run.DeleteValue(ApplicationName, false);
            }
        }

        /// <summary>
        /// Makes links of the form protocolName:... open this program.
        /// </summary>
        public static void RegisterProtocol(string protocolName)
        {
            // Written under the current user, so no machine-wide rights are needed.
            using (var protocol = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + protocolName))
            {
                protocol.SetValue(string.Empty, "URL:" + protocolName);
                // The empty "URL Protocol" value marks the key as a URL scheme.
                protocol.SetValue("URL Protocol", string.Empty);
                using (var command = protocol.CreateSubKey(@"shell\open\command"))
                    command.SetValue(string.Empty, "\"" + ExecutablePath + "\" \"%1\"");
            }
        }

        public static void ReloadSettings()
        {
            // Reloading raises no SettingChanged, even for values that differ.
            Configuration.Reload();
        }

        /// <summary>
        /// The interface members forward to the statics, so instance and static callers share one
        /// store and one event.
        /// </summary>
        void ILanbeNoSettings.SaveSetting<T>(string key, string name, T value) => SaveSetting(key, name, value);

        void ILanbeNoSettings.DeleteSetting(string key) => DeleteSetting(key);

        void ILanbeNoSettings.DeleteSetting(string key, string name) => DeleteSetting(key, name);

        void ILanbeNoSettings.RegisterProtocol(string protocolName) => RegisterProtocol(protocolName);

        bool ILanbeNoSettings.IsApplicationRegisterdForStartWithWindows() => IsApplicationRegisterdForStartWithWindows();

        void ILanbeNoSettings.RegisterApplicationForStartWithWindows(bool enable) => RegisterApplicationForStartWithWindows(enable);

        void ILanbeNoSettings.ReloadSettings() => ReloadSettings();
    }
}
