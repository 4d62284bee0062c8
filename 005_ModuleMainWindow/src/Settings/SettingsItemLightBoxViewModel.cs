/*
 * Backs a settings entry for a light: the user picks one state and one colour from fixed lists.
 * Each list holds key and label pairs; the key is what gets stored, and the label is a localised
 * resource string. Picking an item, either through the selected-item properties or by key through
 * the Select methods, stores the key under the value name plus a suffix. It then publishes a
 * SettingStoredEvent carrying the same data.
 */
using Welnolin;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;

namespace ModuleMainWindow.Settings
{
    public class SettingsItemLightBoxViewModel : SettingsItemViewModel, ISettingsItemLightBoxViewModel
    {
        #region Private members

        private IClientService _clientService;
        private string _title;
        private string _description;

        /// <summary>
        /// Both selections start as default pairs with a null key and label, and the constructor
        /// picks nothing, so nothing counts as chosen until a setter or Select method runs.
        /// </summary>
        private KeyValuePair<string, string> _selectedStateItem;
        private KeyValuePair<string, string> _selectedColorItem;

        #endregion Private members

        #region Public settings

        public SettingsItemLightBoxViewModel(IClientService clientService, string title, string description, string persistantStorageKeyName, string persistantStorageValueName, string searchableText)
        {
            TypeId = SettingsTypeId.Text;
            // These two names are combined later by SaveSelectedItemToPersistantStorage with a
            // State or Color suffix.
            PersistantStorageKeyName = persistantStorageKeyName;
            PersistantStorageValueName = persistantStorageValueName;
            SearchableText = searchableText;
            _clientService = clientService;
            _title = title;
            _description = description;
            // The keys are what gets written to storage; the labels come from resources so they
            // follow the UI language.
            StateItems = new ObservableCollection<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("off", LanbeNo.Ui.Infrastructure.Properties.Resources.LightStateOff),
                new KeyValuePair<string, string>("on", LanbeNo.Ui.Infrastructure.Properties.Resources.LightStateOn),
                new KeyValuePair<string, string>("blink", LanbeNo.Ui.Infrastructure.Properties.Resources.LightStateBlink),
                new KeyValuePair<string, string>("pulse", LanbeNo.Ui.Infrastructure.Properties.Resources.LightStatePulse)
            };
            // The colour keys are six-digit hexadecimal strings, each paired with the label of its
            // named colour, and only the key is stored.
            ColorItems = new ObservableCollection<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("FF0000", LanbeNo.Ui.Infrastructure.Properties.Resources.ColorRed),
                new KeyValuePair<string, string>("FFFF00", LanbeNo.Ui.Infrastructure.Properties.Resources.ColorYellow),
                new KeyValuePair<string, string>("0000FF", LanbeNo.Ui.Infrastructure.Properties.Resources.ColorBlue),
                new KeyValuePair<string, string>("00FF00", LanbeNo.Ui.Infrastructure.Properties.Resources.ColorGreen)
            };
        }

        public string Title
        {
            get => _title;
            set
            {
                if (_title != value)
                {
                    _title = value;
                    OnPropertyChanged();
                }
            }
        }

        public string Description
        {
            get => _description;
            set
            {
                if (_description != value)
                {
                    _description = value;
                    OnPropertyChanged();
                }
            }
        }

        public ObservableCollection<KeyValuePair<string, string>> StateItems { get; }
        public ObservableCollection<KeyValuePair<string, string>> ColorItems { get; }

        public KeyValuePair<string, string> StateSelectedItem
        {
            get => _selectedStateItem;
            set
            {
                // Key and label are compared ignoring case, so assigning an equal pair neither
                // notifies nor writes storage again. Two default pairs also compare equal, because
                // string.Equals treats two nulls as equal.
                if (string.Equals(_selectedStateItem.Key, value.Key, StringComparison.InvariantCultureIgnoreCase) == false ||
                    string.Equals(_selectedStateItem.Value, value.Value, StringComparison.InvariantCultureIgnoreCase) == false)
                {
                    _selectedStateItem = value;
                    OnPropertyChanged();
                    // Runs after the change notification. With a value name of X, the entry XState
                    // receives the item key, for example blink.
                    SaveSelectedItemToPersistantStorage(@"State", _selectedStateItem.Key);
                }
            }
        }

        public KeyValuePair<string, string> ColorSelectedItem
        {
            get => _selectedColorItem;
            set
            {
                if (string.Equals(_selectedColorItem.Key, value.Key, StringComparison.InvariantCultureIgnoreCase) == false ||
                    string.Equals(_selectedColorItem.Value, value.Value, StringComparison.InvariantCultureIgnoreCase) == false)
                {
                    _selectedColorItem = value;
                    OnPropertyChanged();
                    // Same as the state setter but with the Color suffix, so picking green stores
                    // XColor = 00FF00.
                    SaveSelectedItemToPersistantStorage(@"Color", _selectedColorItem.Key);
                }
            }
        }

        /// <summary>
        /// Finds a state by its exact, case-sensitive key and assigns it through StateSelectedItem,
        /// so storing and notification happen as for a user pick. A null or unknown key returns
        /// false and leaves the selection unchanged.
        /// </summary>
        public bool SelectStateWithKey(string key)
        {
            if (key == null) return false;
            // Loops over a snapshot array, so changes to the collection during the setter's
            // callbacks cannot disturb the loop.
            foreach (var item in StateItems.ToArray())
            {
                if (item.Key.Equals(key, StringComparison.InvariantCulture))
                {
                    StateSelectedItem = item;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Works the same way for ColorItems. A lower-case key such as ff0000 finds nothing,
        /// because the match is case-sensitive.
        /// </summary>
        public bool SelectColorWithKey(string key)
        {
            if (key == null) return false;
            foreach (var item in ColorItems.ToArray())
            {
                if (item.Key.Equals(key, StringComparison.InvariantCulture))
                {
                    ColorSelectedItem = item;
                    return true;
                }
            }
            return false;
        }

        #endregion Public settings

        #region Private methods

        /// <summary>
        /// The setting is saved first and only then announced with the same key, name and value, so
        /// listeners that read storage on the event see the new value.
        /// </summary>
        private void SaveSelectedItemToPersistantStorage(string postname, string value)
        {
            LanbeNoSettings.SaveSetting(this.PersistantStorageKeyName, this.PersistantStorageValueName + postname, value);
            _clientService.EventAggregator.GetEvent<LanbeNo.Ui.Infrastructure.Events.SettingStoredEvent>().Publish(new SettingStoredEventArgs(this.PersistantStorageKeyName, this.PersistantStorageValueName + postname, value));
        }

        #endregion Private methods
    }
}
