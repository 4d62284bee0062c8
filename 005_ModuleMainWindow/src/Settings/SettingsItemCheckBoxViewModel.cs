using System;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.Settings
{
    /// <summary>
    /// A setting switched by a check box. The first IsChecked given is the stored state; each later
    /// change is saved through LanbeNoSettings (for simple storage) and passed to the callback.
    /// </summary>
    public class SettingsItemCheckBoxViewModel : SettingsItemViewModel
    {
        private readonly Action<bool> _checkStateChanged;
        private string _title;
        private string _description;
        private bool _isChecked;
        private bool _loaded;

        public SettingsItemCheckBoxViewModel()
            : this(null)
        {
        }

        public SettingsItemCheckBoxViewModel(Action<bool> checkStateChanged)
        {
            _checkStateChanged = checkStateChanged;
        }

        public SettingItemCheckboxTypes CheckboxType { get; set; }

        /// <summary>
        /// An unchecked box removes the stored value instead of storing false.
        /// </summary>
        public bool DeleteEmptyValue { get; set; }

        public string Title
        {
            get => _title;
            set => Set(ref _title, value);
        }

        public string Description
        {
            get => _description;
            set => Set(ref _description, value);
        }

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                if (!_loaded)
                {
                    _loaded = true;
                    Set(ref _isChecked, value);
                    return;
                }

                if (!Set(ref _isChecked, value))
                    return;

                // Start with Windows is kept by the system, through the callback.
                if (CheckboxType == SettingItemCheckboxTypes.SimplePersistantStorage)
                {
                    if (!value && DeleteEmptyValue)
                        LanbeNoSettings.DeleteSetting(PersistantStorageKeyName, PersistantStorageValueName);
                    else
                        LanbeNoSettings.SaveSetting(PersistantStorageKeyName, PersistantStorageValueName, value);
                }

                _checkStateChanged?.Invoke(value);
            }
        }
    }
}
