/*
 * Builds settings view models for window behaviour: checkboxes keeping the main and call windows
 * on top, combo boxes choosing how a call window flashes and takes focus, and a button that clears
 * the stored call-window position. Combo entries are keyed by enum member names from ToString, so
 * stored strings must keep matching those names. The focus-mode combo also migrates the boolean
 * FocusOnNewCall, which the obsolete checkbox factory still writes, into the FocusMode choice.
 */
namespace ModuleMainWindow.Settings
{
    using System.Collections.Generic;
    using LanbeNo.Ui.Infrastructure;
    using LanbeNo.Ui.Infrastructure.Events;
    using LanbeNo.Ui.Infrastructure.Helpers;
    using LanbeNo.Ui.Infrastructure.Properties;

    /// <summary>
    /// Class SettingsItemGeneratorWindow.
    /// </summary>
    public static class SettingsItemGeneratorWindow
    {
        /// <summary>
        /// Generates the activate call window checkbox.
        /// </summary>
        /// <returns>SettingsItemCheckBoxViewModel.</returns>
        [System.Obsolete("Use GenerateFocusCallWindowMode instead")]
        public static SettingsItemCheckBoxViewModel GenerateActivateCallWindow()
        {
            // This writes CallWindow/FocusOnNewCall. GenerateFocusCallWindowMode reads that value
            // only while FocusMode is empty, and deletes it in the same pass.
            return new SettingsItemCheckBoxViewModel
            {
                CheckboxType = SettingItemCheckboxTypes.SimplePersistantStorage,
                Title = Resources.SettingAudioForcusCallWindowTitle,
                Description = Resources.SettingAudioForcusCallWindowDescription,
                PersistantStorageKeyName = "CallWindow",
                PersistantStorageValueName = "FocusOnNewCall",
                IsChecked = LanbeNoSettings.GetSetting<bool>("CallWindow", "FocusOnNewCall"),
                IsEnabled = true,
                DeleteEmptyValue = true,
            };
        }

        /// <summary>
        /// Generates the flash call window combobox.
        /// </summary>
        /// <returns>SettingsItemComboBoxViewModel.</returns>
        public static SettingsItemComboBoxViewModel GenerateFlashCallWindowMode()
        {
            // Keys are FlashModes member names, so renaming an enum member leaves any stored value
            // matching nothing; the values are the localized labels.
            var items = new Dictionary<string, string>
            {
                { NativeMethods.FlashModes.FlashAll.ToString(), Resources.SettingCallWindowFlashAll },
                { NativeMethods.FlashModes.FlashTrayOnly.ToString(), Resources.SettingCallWindowFlashTrayOnly },
                { NativeMethods.FlashModes.FlashDisabled.ToString(), Resources.SettingCallWindowFlashDisabled },
            };

            var view = new SettingsItemComboBoxViewModel(SettingsTypeId.FlashCallWindowMode, Resources.SettingCallWindowFlashBehaviourTitle, Resources.SettingCallWindowFlashBehaviourDescription, items, "CallWindow", "FlashMode", "Searchable");
            // A missing stored value falls back to FlashAll. A stored name that is not in the list
            // is still passed as is to SelectItemWithKey.
            view.SelectItemWithKey(LanbeNoSettings.GetSetting("CallWindow", "FlashMode", NativeMethods.FlashModes.FlashAll.ToString()));

            return view;
        }

        /// <summary>
        /// Generates the focus call window mode combobox
        /// </summary>
        /// <returns>SettingsItemComboBoxViewModel.</returns>
        public static SettingsItemComboBoxViewModel GenerateFocusCallWindowMode()
        {
            var items = new Dictionary<string, string>
            {
                { WindowFocusMode.ActivateAndFocus.ToString(), Resources.SettingCallWindowFocusBehaviourFocusAndActivate },
                { WindowFocusMode.ActivateNoFocus.ToString(), Resources.SettingCallWindowFocusBehaviourActivateDontFocus },
                { WindowFocusMode.NoActivateNoFocus.ToString(), Resources.SettingCallWindowFocusBehaviourDontActivateDontFocus },
            };

            var view = new SettingsItemComboBoxViewModel(SettingsTypeId.FocusWindowMode, Resources.SettingCallWindowFocusBehaviourTitle, Resources.SettingCallWindowFocusBehaviourDescription, items, "CallWindow", "FocusMode", "Searchable");

            // This default applies only when FocusMode is already stored and the lookup below
            // still yields nothing.
            var defaultFocusMode = WindowFocusMode.ActivateAndFocus;

            // The migration runs only while no FocusMode value exists. A legacy true maps to
            // ActivateAndFocus and anything else to ActivateNoFocus; for example,
            // FocusOnNewCall=false gives ActivateNoFocus.
            if (string.IsNullOrEmpty(LanbeNoSettings.GetSetting<string>("CallWindow", "FocusMode")))
            {
                defaultFocusMode = LanbeNoSettings.GetSetting<bool>("CallWindow", "FocusOnNewCall") ? WindowFocusMode.ActivateAndFocus : WindowFocusMode.ActivateNoFocus;
                // The legacy value is deleted only after it has been read. The derived mode is not
                // saved here; it only serves as the fallback in the lookup below.
                LanbeNoSettings.DeleteSetting("CallWindow", "FocusOnNewCall");
            }

            // A stored FocusMode wins; otherwise the mode chosen above is selected.
            view.SelectItemWithKey(LanbeNoSettings.GetSetting("CallWindow", "FocusMode", defaultFocusMode.ToString()));

            return view;
        }

        /// <summary>
        /// Generates the main window always on top setting checkbox
        /// </summary>
        /// <returns>SettingsItemCheckBoxViewModel.</returns>
        public static SettingsItemCheckBoxViewModel GenerateMainWindowAlwaysOnTop()
        {
            // Reads and writes MainWindow/AlwaysOnTop, and the box shows unchecked when nothing is
            // stored.
            return new SettingsItemCheckBoxViewModel
            {
                CheckboxType = SettingItemCheckboxTypes.SimplePersistantStorage,
                Title = Resources.SettingsMainWindowAlwaysOnTop,
                Description = Resources.SettingsMainWindowAlwaysOnTopDescription,
                PersistantStorageKeyName = "MainWindow",
                PersistantStorageValueName = "AlwaysOnTop",
                IsChecked = LanbeNoSettings.GetSetting<bool>("MainWindow", "AlwaysOnTop"),
                IsEnabled = true,
                DeleteEmptyValue = true,
            };
        }

        /// <summary>
        /// Generates the call window always on top setting checkbox
        /// </summary>
        /// <returns>SettingsItemCheckBoxViewModel.</returns>
        public static SettingsItemCheckBoxViewModel GenerateCallWindowAlwaysOnTop()
        {
            // This is separate from the main-window setting: it uses the same value name
            // AlwaysOnTop, but under the CallWindow key.
            return new SettingsItemCheckBoxViewModel
            {
                CheckboxType = SettingItemCheckboxTypes.SimplePersistantStorage,
                Title = Resources.SettingsCallWindowAlwaysOnTop,
                Description = Resources.SettingsCallWindowAlwaysOnTopDescription,
                PersistantStorageKeyName = "CallWindow",
                PersistantStorageValueName = "AlwaysOnTop",
                IsChecked = LanbeNoSettings.GetSetting<bool>("CallWindow", "AlwaysOnTop"),
                IsEnabled = true,
                DeleteEmptyValue = true,
            };
        }

        /// <summary>
        /// Generates the reset call window position setting button.
        /// </summary>
        /// <param name="clientService">The client service.</param>
        /// <returns>SettingsItemButtonViewModel.</returns>
        public static SettingsItemButtonViewModel ResetCallWindowPosition(IClientService clientService)
        {
            return new SettingsItemButtonViewModel
            {
                Title = Resources.SettingCallWindowResetPositionsTitle,
                Description = Resources.SettingCallWindowResetPositionsDescription,
                IsEnabled = true,
                Clicked = () =>
                {
                    // The stored position is deleted before the event is published, so subscribers
                    // handling CallWindowPositioningChangedEvent find no saved position.
                    LanbeNoSettings.DeleteSetting("CallWindowPosition");
                    clientService.EventAggregator.GetEvent<CallWindowPositioningChangedEvent>().Publish(new WindowPositioningChangedEventArgs(true));
                }
            };
        }
    }
}
