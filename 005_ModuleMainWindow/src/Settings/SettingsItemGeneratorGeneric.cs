/*
 * Builds view models for the general settings page; each static factory returns a new checkbox,
 * button, combo box, editable combo box or light-box item. Checkbox items read their starting
 * state from LanbeNoSettings under the same key and value names they are told to persist to, so
 * the two pairs must stay identical or a box will show one setting and save another. The buttons
 * publish events on the client service's event aggregator. The combo boxes are handed a callback
 * that either raises the restart notice or reloads the web lookup provider. No factory keeps state
 * between calls.
 */
namespace ModuleMainWindow.Settings
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using Welnolin;
    using LanbeNo.Ui.Infrastructure;
    using LanbeNo.Ui.Infrastructure.Events;
    using LanbeNo.Ui.Infrastructure.Properties;

    /// <summary>
    /// Generates generic configuratable settings
    /// </summary>
    public static class SettingsItemGeneratorGeneric
    {
        /// <summary>
        /// Generates the show console button.
        /// </summary>
        /// <returns>SettingsItemButtonViewModel.</returns>
        public static SettingsItemButtonViewModel GenerateShowConsoleButton(IClientService clientService)
        {
            // Only the click lambda uses the client service, so a null service fails on click
            // rather than here. Clicking publishes ShowSystemStatisticsEvent with EventArgs.Empty,
            // and the button keeps no state of its own.
            return new SettingsItemButtonViewModel
            {
                Title = Resources.Debug,
                Description = string.Empty,
                IsEnabled = true,
                Clicked = () =>
                {
                    clientService.EventAggregator.GetEvent<ShowSystemStatisticsEvent>().Publish(EventArgs.Empty);
                }
            };
        }

        /// <summary>
        /// Generates the configure hotkeys button.
        /// </summary>
        /// <param name="clientService">The client service.</param>
        /// <returns>SettingsItemButtonViewModel.</returns>
        public static SettingsItemButtonViewModel GenerateHotkeyConfiguration(IClientService clientService)
        {
            // This follows the same pattern as the debug button. What opens on click is left to
            // whatever subscribes to HotkeysShowConfigurationEvent.
            return new SettingsItemButtonViewModel
            {
                Title = Resources.ConfigureHotkeys,
                Description = string.Empty,
                IsEnabled = true,
                Clicked = () =>
                {
                    clientService.EventAggregator.GetEvent<HotkeysShowConfigurationEvent>().Publish(EventArgs.Empty);
                }
            };
        }

        /// <summary>
        /// Generates the enable outlook integration checkbox.
        /// </summary>
        /// <returns>SettingsItemCheckBoxViewModel.</returns>
        public static SettingsItemCheckBoxViewModel GenerateEnableOutlookIntegration()
        {
            // The pair "Outlook"/"Enabled" appears twice: once as the place the box saves to and
            // once in the read that sets IsChecked. The read defaults to true, so a missing value
            // shows the box checked. No change callback is passed, so toggling it raises no
            // restart notice.
            return new SettingsItemCheckBoxViewModel
            {
                CheckboxType = SettingItemCheckboxTypes.SimplePersistantStorage,
                Title = Resources.EnableOutlookIntegrationTitle,
                Description = Resources.EnableOutlookIntegrationDescription,
                PersistantStorageKeyName = "Outlook",
                PersistantStorageValueName = "Enabled",
                IsChecked = LanbeNoSettings.GetSetting("Outlook", "Enabled", true),
                IsEnabled = true
            };
        }

        /// <summary>
        /// Generates the enable planned calls support.
        /// </summary>
        /// <returns>SettingsItemCheckBoxViewModel.</returns>
        public static SettingsItemCheckBoxViewModel GenerateEnablePlannedCallsSupport()
        {
            // The lambda given to the constructor ignores its argument and only raises the restart
            // notice. A missing stored value reads as false, which leaves the option unchecked.
            return new SettingsItemCheckBoxViewModel(a => SettingsWindowViewModel.NotifySettingActivatedAfterRestart())
            {
                CheckboxType = SettingItemCheckboxTypes.SimplePersistantStorage,
                Title = Resources.EnablePlannedCallsSupportTitle,
                Description = Resources.EnablePlannedCallsSupportDescription,
                PersistantStorageKeyName = "Content",
                PersistantStorageValueName = "EnableSuppportForPlannedCalls",
                IsChecked = LanbeNoSettings.GetSetting("Content", "EnableSuppportForPlannedCalls", false),
                IsEnabled = true
            };
        }

        /// <summary>
        /// Generates the enable compact content layout.
        /// </summary>
        /// <returns>SettingsItemCheckBoxViewModel.</returns>
        public static SettingsItemCheckBoxViewModel GenerateEnableCompactContentLayout()
        {
            // This shares the "Content" key with the planned-calls and button-title options, and
            // only the value name differs. Copying this block means changing both the persisted
            // value name and the name passed to GetSetting.
            return new SettingsItemCheckBoxViewModel(a => SettingsWindowViewModel.NotifySettingActivatedAfterRestart())
            {
                CheckboxType = SettingItemCheckboxTypes.SimplePersistantStorage,
                Title = Resources.EnableCompactContentLayoutsTitle,
                Description = Resources.EnableCompactContentLayoutsDesc,
                PersistantStorageKeyName = "Content",
                PersistantStorageValueName = "EnableCompactContentLayout",
                IsChecked = LanbeNoSettings.GetSetting("Content", "EnableCompactContentLayout", false),
                IsEnabled = true
            };
        }

        /// <summary>
        /// Generates the hide button titles.
        /// </summary>
        /// <returns>SettingsItemCheckBoxViewModel.</returns>
        public static SettingsItemCheckBoxViewModel GenerateHideButtonTitles()
        {
            // Checking the box stores true under Content/HideButtonTitles. The default of false
            // leaves the box unchecked until the user opts in, and each change raises the restart
            // notice through the constructor lambda.
            return new SettingsItemCheckBoxViewModel(a => SettingsWindowViewModel.NotifySettingActivatedAfterRestart())
            {
                CheckboxType = SettingItemCheckboxTypes.SimplePersistantStorage,
                Title = Resources.EnableCompactTitlesTitle,
                Description = Resources.EnableCompactTitlesDesc,
                PersistantStorageKeyName = "Content",
                PersistantStorageValueName = "HideButtonTitles",
                IsChecked = LanbeNoSettings.GetSetting("Content", "HideButtonTitles", false),
                IsEnabled = true
            };
        }

        /// <summary>
        /// Generates the enable spotify integration.
        /// </summary>
        /// <returns>SettingsItemCheckBoxViewModel.</returns>
        public static SettingsItemCheckBoxViewModel GenerateEnableSpotifyIntegration()
        {
            // The three media-player checkboxes share the "mediaplayers" key, each with its own
            // value name. All three default to true, so an integration shows as on unless its
            // stored value is false, and none of them raises a restart notice.
            return new SettingsItemCheckBoxViewModel
            {
                CheckboxType = SettingItemCheckboxTypes.SimplePersistantStorage,
                Title = Resources.EnableSpotifyIntegrationTitle,
                Description = Resources.EnableSpotifyIntegrationDescription,
                PersistantStorageKeyName = "mediaplayers",
                PersistantStorageValueName = "EnableSpotify",
                IsChecked = LanbeNoSettings.GetSetting("mediaplayers", "EnableSpotify", true),
                IsEnabled = true
            };
        }

        /// <summary>
        /// Generates the enable WMP integration.
        /// </summary>
        /// <returns>SettingsItemCheckBoxViewModel.</returns>
        public static SettingsItemCheckBoxViewModel GenerateEnableWMPIntegration()
        {
            // Same shape as the neighbouring item; only the value name EnableWMP and the resource
            // strings differ.
            return new SettingsItemCheckBoxViewModel
            {
                CheckboxType = SettingItemCheckboxTypes.SimplePersistantStorage,
                Title = Resources.EnableWMPIntegrationTitle,
                Description = Resources.EnableWMPIntegrationDescription,
                PersistantStorageKeyName = "mediaplayers",
                PersistantStorageValueName = "EnableWMP",
                IsChecked = LanbeNoSettings.GetSetting("mediaplayers", "EnableWMP", true),
                IsEnabled = true
            };
        }

        /// <summary>
        /// Generates the enable itunes integration.
        /// </summary>
        /// <returns>SettingsItemCheckBoxViewModel.</returns>
        public static SettingsItemCheckBoxViewModel GenerateEnableItunesIntegration()
        {
            return new SettingsItemCheckBoxViewModel
            {
                CheckboxType = SettingItemCheckboxTypes.SimplePersistantStorage,
                Title = Resources.EnableiTunesIntegrationTitle,
                Description = Resources.EnableiTunesIntegrationDescription,
                PersistantStorageKeyName = "mediaplayers",
                PersistantStorageValueName = "EnableiTunes",
                IsChecked = LanbeNoSettings.GetSetting("mediaplayers", "EnableiTunes", true),
                IsEnabled = true
            };
        }

        /// <summary>
        /// Generates the size main window to content.
        /// </summary>
        /// <returns>SettingsItemCheckBoxViewModel.</returns>
        public static SettingsItemCheckBoxViewModel GenerateSizeMainWindowToContent()
        {
            // Defaults to true, so the box shows checked unless the stored
            // MainWindow/SizeToFitContent value is false.
            return new SettingsItemCheckBoxViewModel
            {
                CheckboxType = SettingItemCheckboxTypes.SimplePersistantStorage,
                Title = Resources.SettingMainWindowResizeToContentTitle,
                Description = Resources.SettingMainWindowResizeToContentDescription,
                PersistantStorageKeyName = "MainWindow",
                PersistantStorageValueName = "SizeToFitContent",
                IsChecked = LanbeNoSettings.GetSetting("MainWindow", "SizeToFitContent", true),
                IsEnabled = true,
            };
        }

        /// <summary>
        /// Generates the theme selection.
        /// </summary>
        /// <returns>SettingsItemComboBoxViewModel.</returns>
        public static SettingsItemComboBoxViewModel GenerateSelectTheme(IClientService service)
        {
            // The cast throws if the running application does not implement
            // ILanbeNoApplication, even though the result is not used further in this method.
            var application = (ILanbeNoApplication)Application.Current;
            // Keys are the themes' configuration keys and values are their display names.
            // Assigning through the indexer means a repeated key keeps the last display name
            // instead of throwing, as Add would.
            var availableKeys  = new Dictionary<string, string>();
            foreach (var key in Themes.AvailableKeys)
                availableKeys[key] = Themes.GetTheme(key).DisplayName;
            
            // The arguments, in order, are: the settings id, title, description, the choices, the
            // "Shell"/"Theme" storage pair, a "Searchable" tag, the change callback, the default
            // theme's configuration key and a final true. Unlike the language and flash-mode
            // combos, no SelectItemWithKey call follows, so the initial selection is left to the
            // constructor.
            return new SettingsItemComboBoxViewModel(SettingsTypeId.ActiveTheme, 
                Resources.SelectThemeTitle, 
                Resources.SelectThemeDescription,
                availableKeys,
                "Shell",
                "Theme",
                "Searchable",
                (oldItemKeyValue, newItemKeyValue) =>
                {
                    // Any exception from raising the notice is caught and logged, so it never
                    // leaves the change callback.
                    try
                    {
                        // Inform user about action requirements when setting changes
                        if (oldItemKeyValue.Key == null && newItemKeyValue.Key != null
                            || (oldItemKeyValue.Key != null && newItemKeyValue.Key == null
                            || !string.Equals(oldItemKeyValue.Key, newItemKeyValue.Key, StringComparison.InvariantCultureIgnoreCase)))
                        {
                            // The notice is raised when exactly one key is null or the keys differ
                            // ignoring case. For example, null to "Dark" notifies and "Dark" to
                            // "dark" does not. Null to null also does not, because string.Equals
                            // treats two nulls as equal.
                            SettingsWindowViewModel.NotifySettingActivatedAfterRestart();
                        }
                    }
                    catch (Exception e)
                    {
                        // The error is written to log "settings" under "ItemGeneratorGeneric" and
                        // is not rethrown.
                        Platform.Current.GetLogWriter("settings")["ItemGeneratorGeneric"].Error("Failed to configure active theme", e);
                    }
                }, Themes.DefaultTheme.ConfigurationKey, true);
        }
        
        /// <summary>
        /// Generates the select external web number lookup provider.
        /// </summary>
        /// <returns>SettingsItemEditableComboBoxViewModel.</returns>
        public static SettingsItemEditableComboBoxViewModel GenerateSelectExternalWebNumberLookupProvider(IClientService service)
        {
            // The null-conditional chain yields null when the service or its
            // ExternalWebSearchService is missing. That leaves the choice list empty instead of
            // throwing.
            var webServices = service?.ExternalWebSearchService?.WebserviceProvider.Services;
            var webServicesHash = new Dictionary<string, string>();

            if (webServices != null)
                foreach (var webService in webServices)
                {
                    // Entries are keyed by the service address as a string and shown by display
                    // name. Dictionary.Add throws ArgumentException if two services give the same
                    // address text.
                    webServicesHash.Add(webService.Address.ToString(), webService.DisplayName);
                }

            // The arguments, in order, are: id, title, description, save button title, the
            // address-to-name choices, the "Content"/"ExternalPhoneNumberLookupProvider" storage
            // pair, the "Searchable" tag, true, and a callback whose argument is ignored.
            return new SettingsItemEditableComboBoxViewModel(SettingsTypeId.Lookup, Resources.SettingExternalPhoneNumberLookupTitle, Resources.SettingExternalPhoneNumberLookupDescription, Resources.SettingExternalPhoneNumberLookupSaveButtonTitle, webServicesHash, "Content", "ExternalPhoneNumberLookupProvider", "Searchable", true,
                o =>
                {
                    try
                    {
                        // With a null service the whole call is skipped. Otherwise the provider is
                        // reloaded, and any exception from the reload is logged below rather than
                        // propagated.
                        service?.ExternalWebSearchService.WebserviceProvider.Reload();
                    }
                    catch (Exception e)
                    {
                        Platform.Current.GetLogWriter("settings")["ItemGeneratorGeneric"].Error("Failed to configure external web phonenumber lookup", e);
                    }
                });
        }

        /// <summary>
        /// Generates the kuando input.
        /// </summary>
        /// <param name="service">The service.</param>
        /// <param name="title">The title.</param>
        /// <param name="description">The description.</param>
        /// <param name="key">The key.</param>
        /// <param name="defaultStateValue">The default state value.</param>
        /// <param name="defaultColorValue">The default color value.</param>
        /// <returns>SettingsItemLightBoxViewModel.</returns>
        public static SettingsItemLightBoxViewModel GenerateKuandoInput(IClientService service, string title, string description, string key, string defaultStateValue, string defaultColorValue)
        {
            // The view model must exist before the stored values are read, because the select
            // calls below work on its option lists.
            var settings = new SettingsItemLightBoxViewModel(service, title, description, "KuandoBusyLight", key, string.Empty);

            // Values live under "KuandoBusyLight" with the key as a prefix; for key "Busy", the
            // state comes from "BusyState" and the colour from "BusyColor".
            var state = LanbeNoSettings.GetSetting("KuandoBusyLight", key + "State", defaultStateValue);
            // SelectStateWithKey returns false when the stored text matches no option. The default
            // key is then selected, and the result of that second call is ignored.
            if (!settings.SelectStateWithKey(state))
                settings.SelectStateWithKey(defaultStateValue);

            var color = LanbeNoSettings.GetSetting("KuandoBusyLight", key + "Color", defaultColorValue);
            // The colour uses the same fallback: a stored colour that matches no option is
            // replaced by defaultColorValue.
            if (!settings.SelectColorWithKey(color))
                settings.SelectColorWithKey(defaultColorValue);

            // Both selections are made before returning, so the caller gets an item already set to
            // the stored or default state and colour.
            return settings;
        }
    }
}
