namespace ModuleMainWindow.Settings
{
    using System.Collections.Generic;
    using LanbeNo.Ui.Infrastructure;
    using LanbeNo.Ui.Infrastructure.Properties;

    /// <summary>
    /// Class SettingsItemGeneratorLanguage.
    /// </summary>
    public static class SettingsItemGeneratorLanguage
    {
        /// <summary>
        /// Gets the supported cultures.
        /// </summary>
        /// <returns>IDictionary&lt;System.String, System.String&gt;.</returns>
        private static IDictionary<string, string> GetSupportedCultures()
        {
            // Used to translate the language codes that LanbeNo should support into displayable names
            return new Dictionary<string, string>()
            {
                { "default", Resources.SettingLanguageOptionDefault },
                { "en", "English" },
                { "da-DK", "Dansk" },
                { "fi-FI", "Suomi" },
                { "sv-SE", "Svenska" },
                { "nb-NO", "Norsk" },
            };

        }

        /// <summary>
        /// Generates the language menu where you can choose between the supported languages with a ComboBox.
        /// </summary>
        /// <param name="service">The service.</param>
        /// <returns>SettingsItemComboBoxViewModel.</returns>
        public static SettingsItemComboBoxViewModel GenerateLanguageMenu(IClientService service)
        {
            // "default" is the first entry and is also the fallback when no culture is stored.
            var supportedLanguagesCodes = GetSupportedCultures();

            // Any selection change prompts for a restart, since the culture is read at startup;
            // the old and new items are not compared.
            SettingsItemComboBoxViewModel view = new SettingsItemComboBoxViewModel(SettingsTypeId.CurrentCulture, Resources.SettingLanguageTitle, Resources.SettingLanguageDescription, supportedLanguagesCodes, "Lang", "Culture", "Searchable", (a, b) =>
            {
                SettingsWindowViewModel.NotifySettingActivatedAfterRestart();
            });

            // A stored culture missing from the supported list gives a selection result that this
            // method does not check.
            view.SelectItemWithKey(LanbeNoSettings.GetSetting("Lang", "Culture", "default"));

            return view;
        }
    }
}
