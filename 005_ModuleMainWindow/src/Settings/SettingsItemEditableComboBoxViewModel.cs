using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Prism.Commands;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.Settings
{
    /// <summary>
    /// A setting picked from a list or typed in (the list shows display names, the value stored is
    /// the key or the text typed); Save stores it and calls the callback with the stored value.
    /// </summary>
    public class SettingsItemEditableComboBoxViewModel : SettingsItemViewModel
    {
        private readonly Action<object> _saved;
        private string _text;

        public SettingsItemEditableComboBoxViewModel(SettingsTypeId typeId, string title, string description, string saveButtonTitle,
            IDictionary<string, string> items, string persistantStorageKeyName, string persistantStorageValueName, string searchableText,
            bool selectStoredValue, Action<object> saved)
        {
            TypeId = typeId;
            Title = title;
            Description = description;
            SaveButtonTitle = saveButtonTitle;
            PersistantStorageKeyName = persistantStorageKeyName;
            PersistantStorageValueName = persistantStorageValueName;
            SearchableText = searchableText;
            _saved = saved;
            Items = new ObservableCollection<KeyValuePair<string, string>>(items ?? new Dictionary<string, string>());
            SaveCommand = new DelegateCommand(OnSave, CanSave);

            if (selectStoredValue)
                _text = GetTextForValue(LanbeNoSettings.GetSetting<string>(persistantStorageKeyName, persistantStorageValueName));
        }

        public string Title { get; }

        public string Description { get; }

        public string SaveButtonTitle { get; }

        public ObservableCollection<KeyValuePair<string, string>> Items { get; }

        public DelegateCommand SaveCommand { get; }

        /// <summary>
        /// The text in the box: a display name of the list or a value typed in.
        /// </summary>
        public string Text
        {
            get => _text;
            set
            {
                if (Set(ref _text, value))
                    SaveCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// The value stored for the text: the key of the list item shown by that name, else the
        /// text itself, trimmed.
        /// </summary>
        public string Value
        {
            get
            {
                var text = _text?.Trim() ?? "";
                var item = Items.FirstOrDefault(i => string.Equals(i.Value, text, StringComparison.InvariantCultureIgnoreCase));
                return item.Key ?? text;
            }
        }

        private string GetTextForValue(string value)
        {
            var item = Items.FirstOrDefault(i => string.Equals(i.Key, value, StringComparison.InvariantCultureIgnoreCase));
            return item.Value ?? value;
        }

        private bool CanSave() => IsEnabled;

        /// <summary>
        /// An empty value removes the stored one.
        /// </summary>
        private void OnSave()
        {
            var value = Value;
            if (value.Length == 0)
                LanbeNoSettings.DeleteSetting(PersistantStorageKeyName, PersistantStorageValueName);
            else
                LanbeNoSettings.SaveSetting(PersistantStorageKeyName, PersistantStorageValueName, value);

            _saved?.Invoke(value);
        }
    }
}
