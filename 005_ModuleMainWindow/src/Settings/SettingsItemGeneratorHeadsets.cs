/*
 * Builds the checkbox that switches the headset service on or off, persisted under
 * Headset/ServiceActivated.
 */
namespace ModuleMainWindow.Settings
{
    using LanbeNo.Ui.Infrastructure;
    using LanbeNo.Ui.Infrastructure.Properties;

    /// <summary>
    /// Generates Settings Instances for Headsets
    /// </summary>
    public static class SettingsItemGeneratorHeadsets
    {
        /// <summary>
        /// Generates the service activated.
        /// </summary>
        /// <returns>SettingsItemCheckBoxViewModel.</returns>
        public static SettingsItemCheckBoxViewModel GenerateServiceActivated()
        {
            // Defaults to true, so the box is checked when nothing is stored. The constructor
            // lambda ignores the new value and only raises the restart notice.
            return new SettingsItemCheckBoxViewModel(a => SettingsWindowViewModel.NotifySettingActivatedAfterRestart())
            {
                CheckboxType = SettingItemCheckboxTypes.SimplePersistantStorage,
                Title = Resources.SettingHeadsetsServiceActivedTitle,
                Description = Resources.SettingHeadsetsServiceActivedDescription,
                PersistantStorageKeyName = "Headset",
                PersistantStorageValueName = "ServiceActivated",
                IsChecked = LanbeNoSettings.GetSetting("Headset", "ServiceActivated", true),
                IsEnabled = true
            };
        }
    }
}
