/*
 * Builds the view models for the call behaviour settings: an auto-answer toggle, an auto-answer
 * delay picker and a toggle for listing buddies in the transfer view. Each generator rejects a
 * null client service and stores its choice under the "Calls" storage key. The first two start
 * from the client configuration and push each change back into it. The third starts from the
 * stored setting and passes no change callback.
 */
namespace ModuleMainWindow.Settings
{
    using System;
    using System.Collections.Generic;
    using LanbeNo.Ui.Infrastructure;

    /// <summary>
    /// Provides access to call behaviour settings.
    /// </summary>
    public static class SettingsItemGeneratorCallBehaviours
        {
        /// <summary>
        /// CheckBox to setup if calls are answered automatically.
        /// </summary>
        /// <param name="clientService">Client service.</param>
        /// <returns>The settings check box..</returns>
        public static SettingsItemCheckBoxViewModel GenerateEnableAutoAnswerCall(IClientService clientService)
            {
            // Checking here, before the lambda captures the service, makes a null argument fail
            // when the control is built rather than on the first toggle.
            if (clientService == null)
                {
                throw new ArgumentNullException(nameof(clientService));
                }

            // The callback receives the new check state and copies it into the configuration. The
            // starting IsChecked comes from the configuration, not from the stored value.
            return new SettingsItemCheckBoxViewModel((newCheckState) =>
            {
                clientService.Configuration.AutoAnswerCalls = newCheckState;
            })
            {
                CheckboxType = SettingItemCheckboxTypes.SimplePersistantStorage,
                Title = "Enable automatic answering of calls",
                Description = string.Empty,
                PersistantStorageKeyName = "Calls",
                PersistantStorageValueName = "EnableAutoAnswer",
                IsChecked = clientService.Configuration.AutoAnswerCalls,
                IsEnabled = true
            };
            }

        /// <summary>
        /// ComboBox to setup the auto answer call timeout.
        /// </summary>
        /// <param name="clientService">Client service.</param>
        /// <returns>The settings combo box.</returns>
        public static SettingsItemComboBoxViewModel GenerateAutoAnswerCallTimeout(IClientService clientService)
            {
            if (clientService == null)
                {
                throw new ArgumentNullException(nameof(clientService));
                }

            const string settingsAutoAnswerTimeout = "AutoAnswerTimeout";

            // We should not write a 0 value, this is the default value.
            int currentValue = LanbeNoSettings.GetSetting("Calls", settingsAutoAnswerTimeout, -1);
            // With a fallback of -1, a missing entry reads as -1 and is left alone. Only an
            // explicitly stored 0 is deleted. Any other stored number stays, even one the list
            // does not offer.
            if (currentValue == 0)
                {
                LanbeNoSettings.DeleteSetting("Calls", settingsAutoAnswerTimeout);
                }

            // Keys are seconds as strings, and the callback parses them back into numbers. Values
            // are the display text. No "0" key exists.
            Dictionary<string, string> dictionaryItemsVisible =
                new Dictionary<string, string>
                {
                    { "1", "1 second" },
                    { "2", "2 seconds" },
                    { "3", "3 seconds" },
                    { "4", "4 seconds" },
                    { "5", "5 seconds" },
                    { "10", "10 seconds" },
                    { "15", "15 seconds" },
                    { "20", "20 seconds" },
                    { "25", "25 seconds" },
                    { "30", "30 seconds" }
                };

            SettingsItemComboBoxViewModel viewModel = new SettingsItemComboBoxViewModel(
                SettingsTypeId.None,
                "Automatically answer calls after",
                string.Empty,
                dictionaryItemsVisible,
                "Calls",
                "AutoAnswerTimeout",
                "Auto answer",
                (key, value) =>
                    {
                    // Choosing "10 seconds" passes key "10", which sets the timeout to 10. A key
                    // that does not parse leaves the configuration unchanged.
                    if (int.TryParse(value.Key, out int newAutoAnswerTimeout))
                        {
                        clientService.Configuration.AutoAnswerCallTimeout = newAutoAnswerTimeout;
                        }
                    });

            // Set the current value
            int timeout = clientService.Configuration.AutoAnswerCallTimeout;
            // A timeout of 15 matches key "15" and is selected. A timeout of 0 or 7 has no
            // matching key, so "0" is requested instead, a key the list does not contain.
            if (dictionaryItemsVisible.ContainsKey(timeout.ToString()))
                {
                // string.Format("{0}", timeout) yields the same text as the timeout.ToString()
                // checked above.
                viewModel.SelectItemWithKey(string.Format("{0}", timeout));
                }
            else
                {
                viewModel.SelectItemWithKey("0");
                }

            return viewModel;
            }

        /// <summary>
        /// Provides access to the check box to search for buddies when a transfer request has been made.
        /// </summary>
        /// <param name="clientService">Client service.</param>
        /// <returns>The SettingsItemCheckBoxViewModel control.</returns>
        public static SettingsItemCheckBoxViewModel GenerateAutomaticallyListBuddiesInTransferView(IClientService clientService)
            {
            if (clientService == null)
                {
                throw new ArgumentNullException(nameof(clientService));
                }

            // With no callback, a toggle only updates the "AutoLoadBuddiesInTransferView" entry in
            // storage. The initial state is read from that entry and defaults to true when it is
            // absent.
            return new SettingsItemCheckBoxViewModel(null)
                   {
                       CheckboxType = SettingItemCheckboxTypes.SimplePersistantStorage,
                       Title = LanbeNo.Ui.Infrastructure.Properties.Resources.AutoLoadBuddiesInTransferViewTitle,
                       Description = LanbeNo.Ui.Infrastructure.Properties.Resources.AutoLoadBuddiesInTransferViewDescription,
                       PersistantStorageKeyName = "Calls",
                       PersistantStorageValueName = "AutoLoadBuddiesInTransferView",
                       IsChecked = LanbeNoSettings.GetSetting("Calls", "AutoLoadBuddiesInTransferView", true),
                       IsEnabled = true
                   };
            }
        }
    }
