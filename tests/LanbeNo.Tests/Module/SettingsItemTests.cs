using System;
using System.Collections.Generic;
using LanbeNo.Tests.Platform;
using LanbeNo.Ui.Infrastructure;
using ModuleMainWindow.Settings;
using Xunit;

namespace LanbeNo.Tests.Module
{
    /// <summary>
    /// Settings rows store what the user changes through LanbeNoSettings, in a section of their own per test.
    /// </summary>
    public class SettingsItemTests : IDisposable
    {
        private readonly string _key = "Tests" + Guid.NewGuid().ToString("N");

        public void Dispose() => LanbeNoSettings.DeleteSetting(_key);

        [Fact]
        public void CheckBoxStoresChangesButNotItsLoadedState()
        {
            ProgramPlatform.Start();
            var changes = new List<bool>();
            // The IsChecked set while building is the loaded state. It is neither stored nor
            // reported to the callback.
            var item = new SettingsItemCheckBoxViewModel(changes.Add)
            {
                CheckboxType = SettingItemCheckboxTypes.SimplePersistantStorage,
                PersistantStorageKeyName = _key,
                PersistantStorageValueName = "AutoLogon",
                IsChecked = true,
                DeleteEmptyValue = true,
            };
            Assert.Null(LanbeNoSettings.GetSetting<string>(_key, "AutoLogon"));

            item.IsChecked = false;
            item.IsChecked = true;
            // Checking stores a value that reads back as true.
            Assert.True(LanbeNoSettings.GetSetting<bool>(_key, "AutoLogon"));
            item.IsChecked = false;
            // With DeleteEmptyValue, unchecking removes the value instead of storing false.
            Assert.Null(LanbeNoSettings.GetSetting<string>(_key, "AutoLogon"));
            // Only the three user changes reach the callback.
            Assert.Equal(new[] { false, true, false }, changes);
        }

        [Fact]
        public void ComboBoxStoresTheKeyPickedInTheList()
        {
            ProgramPlatform.Start();
            var items = new Dictionary<string, string> { { "default", "Default" }, { "sv-SE", "Svenska" } };
            string oldKey = null, newKey = null;
            var item = new SettingsItemComboBoxViewModel(SettingsTypeId.CurrentCulture, "Language", "", items, _key, "Culture", "",
                (o, n) => { oldKey = o.Key; newKey = n.Key; });

            // Keys match ignoring case, and an unknown key is refused. Selecting by key stores
            // nothing.
            Assert.True(item.SelectItemWithKey("DEFAULT"));
            Assert.False(item.SelectItemWithKey("fi-FI"));
            Assert.Null(LanbeNoSettings.GetSetting<string>(_key, "Culture"));

            // Setting SelectedItem stores the picked key and hands the old and new items' keys to
            // the callback.
            item.SelectedItem = item.Items[1];
            Assert.Equal("sv-SE", LanbeNoSettings.GetSetting<string>(_key, "Culture"));
            Assert.Equal(("default", "sv-SE"), (oldKey, newKey));
        }
    }
}
