/*
 * Shows a title and value pair, raising change notifications only when a string actually changes
 * under a culture-invariant, case-sensitive comparison.
 */
using System;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.Settings
{
    public class SettingsItemStaticTextViewModel : SettingsItemViewModel, ISettingsItemStaticTextViewModel
    {
        #region Private members

        private string _title;
        private string _value;

        #endregion Private members

        #region Public members

        /// <summary>
        /// Leaves both strings null, so HaveValue starts out false.
        /// </summary>
        public SettingsItemStaticTextViewModel()
        {
        }

        public SettingsItemStaticTextViewModel(string title, string value)
        {
            _title = title;
            _value = value;
        }

        public string Title
        {
            get
            {
                return _title;
            }
            set
            {
                if (string.Equals(_title, value, StringComparison.InvariantCulture) == false)
                {
                    _title = value;
                    OnPropertyChanged();
                }
            }
        }

        public string Value
        {
            get
            {
                return _value;
            }
            set
            {
                if (string.Equals(_value, value, StringComparison.InvariantCulture) == false)
                {
                    _value = value;
                    OnPropertyChanged();
                    // HaveValue is derived from _value, so it is announced again whenever Value
                    // changes. A value made only of spaces still counts as having no value.
                    OnPropertyChanged(nameof(HaveValue));
                }
            }
        }

        public bool HaveValue
        {
            get
            {
                return string.IsNullOrWhiteSpace(_value) == false;
            }
        }

        #endregion Public members
    }
}
