namespace ModuleMainWindow.Settings
{
    using LanbeNo.Ui.Infrastructure;
    using LanbeNo.Ui.Infrastructure.Properties;

    /// <summary>
    /// SettingsItemGeneratorStartup
    /// </summary>
    public static class SettingsItemGeneratorStartup
    {
        /// <summary>
        /// Generates the checkbox for daily auto login
        /// </summary>
        /// <returns>SettingsItemCheckBoxViewModel.</returns>
        public static SettingsItemCheckBoxViewModel GenerateStartupAutoLogon()
        {
            // Description is null, so this checkbox shows only its title.
            return new SettingsItemCheckBoxViewModel
            {
                CheckboxType = SettingItemCheckboxTypes.SimplePersistantStorage,
                Title = Resources.SettingAutoLogonTitle,
                Description = null,
                PersistantStorageKeyName = "Logon",
                PersistantStorageValueName = "AutoLogon",
                IsChecked = LanbeNoSettings.GetSetting<bool>("Logon", "AutoLogon"),
                IsEnabled = true,
                DeleteEmptyValue = true,
            };
        }

        /// <summary>
        /// Generates start with windows checkbox
        /// </summary>
        /// <returns>SettingsItemCheckBoxViewModel.</returns>
        public static SettingsItemCheckBoxViewModel GenerateStartWithWindows()
        {
            // The checked state comes from the actual Windows startup registration, not from the
            // stored setting, so it matches what Windows will do.
            return new SettingsItemCheckBoxViewModel(OnGenerateStartWithWindowsCheckStateChangedCallback)
            {
                CheckboxType = SettingItemCheckboxTypes.StartWithWindows,
                Title = Resources.SettingStartWithWindowsTitle,
                Description = Resources.SettingsStartWithWindowsDescription,
                PersistantStorageKeyName = "Logon",
                PersistantStorageValueName = "StartWithWindows",
                IsChecked = LanbeNoSettings.IsApplicationRegisterdForStartWithWindows(),
                IsEnabled = true,
                DeleteEmptyValue = true
            };
        }

        /// <summary>
        /// The callback to set the registry settings when in correct mode.
        /// </summary>
        /// <param name="obj">if set to <c>true</c> [object].</param>
        private static void OnGenerateStartWithWindowsCheckStateChangedCallback(bool obj)
        {
            // Called with the new checkbox state; true registers the application for startup and
            // false removes the registration.
            LanbeNoSettings.RegisterApplicationForStartWithWindows(obj);
        }

        /// <summary>
        /// Generates the checkbox for enabling multiple shortcuts to be selected
        /// </summary>
        /// <returns>SettingsItemCheckBoxViewModel.</returns>
        public static SettingsItemCheckBoxViewModel GenerateMultipleShortcutSelection()
        {
            // GetSetting<bool> with no default yields false when nothing is stored, and
            // DeleteEmptyValue lets the stored value be removed instead of kept as an empty entry.
            return new SettingsItemCheckBoxViewModel
            {
                CheckboxType = SettingItemCheckboxTypes.SimplePersistantStorage,
                Title = Resources.SettingMultipleShortcutSelectionTitle,
                Description = Resources.SettingMultipleShortcutSelectionDescription,
                PersistantStorageKeyName = "Shortcuts",
                PersistantStorageValueName = "MultipleShortcutSelection",
                IsChecked = LanbeNoSettings.GetSetting<bool>("Shortcuts", "MultipleShortcutSelection"),
                IsEnabled = true,
                DeleteEmptyValue = true,
            };
        }

        /// <summary>
        /// Generates the merge activity button and activity template.
        /// </summary>
        /// <returns>SettingsItemCheckBoxViewModel.</returns>
        public static SettingsItemCheckBoxViewModel GenerateMergeActvityButtonAndActivityTemplate()
        {
            // The value name spells "Activity" correctly even though the method name does not; the
            // storage name must stay as is to keep reading existing values.
            return new SettingsItemCheckBoxViewModel
            {
                CheckboxType = SettingItemCheckboxTypes.SimplePersistantStorage,
                Title = Resources.SettingMergeActivityButtonAndActivityTemplateTitle,
                Description = Resources.SettingMergeActivityButtonAndActivityTemplateDescription,
                PersistantStorageKeyName = "Shortcuts",
                PersistantStorageValueName = "MergeActivityButtonsAndActivityTemplates",
                IsChecked = LanbeNoSettings.GetSetting<bool>("Shortcuts", "MergeActivityButtonsAndActivityTemplates"),
                IsEnabled = true,
                DeleteEmptyValue = true,
            };
        }

        /// <summary>
        /// Generates the always include contacts checkbox. Should the backend/server always calculate
        /// matching contacts when searching for shortcuts, or only if no shortcuts are found. It can be a
        /// slow process.
        /// </summary>
        /// <returns>SettingsItemCheckBoxViewModel.</returns>
        public static SettingsItemCheckBoxViewModel GenerateAlwaysIncludeContacts()
        {
            // Off by default, so contacts are only matched when no shortcuts are found unless the
            // user turns this on.
            return new SettingsItemCheckBoxViewModel
            {
                CheckboxType = SettingItemCheckboxTypes.SimplePersistantStorage,
                Title = Resources.SettingAlwaysIncludeContactsInFilterTitle,
                Description = Resources.SettingAlwaysIncludeContactsInFilterDescription,
                PersistantStorageKeyName = "Content",
                PersistantStorageValueName = "AlwaysIncludeContactsInFiltering",
                IsChecked = LanbeNoSettings.GetSetting<bool>("Content", "AlwaysIncludeContactsInFiltering"),
                IsEnabled = true,
                DeleteEmptyValue = true,
            };
        }
    }
}
