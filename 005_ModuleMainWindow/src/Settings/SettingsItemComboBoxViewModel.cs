using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.Settings
{
    /// <summary>
    /// A setting chosen from a list of key / display text pairs. SelectItemWithKey shows a value
    /// without storing it; a selection made in the list stores its key and calls the callback with
    /// the old and the new item.
    /// </summary>
    public class SettingsItemComboBoxViewModel : SettingsItemViewModel
    {
        private readonly Action<KeyValuePair<string, string>, KeyValuePair<string, string>> _selectionChanged;
        private KeyValuePair<string, string> _selectedItem;

        public SettingsItemComboBoxViewModel(SettingsTypeId typeId, string title, string description, IDictionary<string, string> items,
            string persistantStorageKeyName, string persistantStorageValueName, string searchableText,
            Action<KeyValuePair<string, string>, KeyValuePair<string, string>> selectionChanged = null,
            string defaultKey = null, bool selectStoredValue = false)
        {
            TypeId = typeId;
            Title = title;
            Description = description;
            PersistantStorageKeyName = persistantStorageKeyName;
            PersistantStorageValueName = persistantStorageValueName;
            SearchableText = searchableText;
            _selectionChanged = selectionChanged;
            Items = new ObservableCollection<KeyValuePair<string, string>>(items ?? new Dictionary<string, string>());

            if (selectStoredValue)
                SelectItemWithKey(LanbeNoSettings.GetSetting(persistantStorageKeyName, persistantStorageValueName, defaultKey));
        }

        public string Title { get; }

        public string Description { get; }

        public ObservableCollection<KeyValuePair<string, string>> Items { get; }

        public KeyValuePair<string, string> SelectedItem
        {
            get => _selectedItem;
            set
            {
                var old = _selectedItem;
                if (value.Key == null || string.Equals(old.Key, value.Key, StringComparison.InvariantCulture))
                    return;

                _selectedItem = value;
                OnPropertyChanged();
                LanbeNoSettings.SaveSetting(PersistantStorageKeyName, PersistantStorageValueName, value.Key);
                _selectionChanged?.Invoke(old, value);
            }
        }

        /// <summary>
        /// Shows the item with the key (case ignored) as selected; false when there is none.
        /// </summary>
        public bool SelectItemWithKey(string key)
        {
            if (key == null)
                return false;

            var item = Items.FirstOrDefault(i => string.Equals(i.Key, key, StringComparison.InvariantCultureIgnoreCase));
            if (item.Key == null)
                return false;

            _selectedItem = item;
            OnPropertyChanged(nameof(SelectedItem));
            return true;
        }
    }
}
