/*
 * Holds one settings category: a title, the settings items listed under it, and the inherited
 * IsSelected flag, which can be set at construction.
 */
using ModuleMainWindow.CommonViews;
using System.Collections.ObjectModel;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.Settings
{
    public sealed class SettingsCategoryViewModel : BaseViewModel
    {
        #region Fields
        private string _title;
        #endregion
        #region Properties
        public ObservableCollection<SettingsItemViewModel> Items { get; } = new ObservableCollection<SettingsItemViewModel>();
        #endregion
        #region ctor
        public SettingsCategoryViewModel( string title, bool isSelected = false )
        {
            this._title = title;
            this.IsSelected = isSelected;
        }
        #endregion

        #region Simple methods

        #endregion

        #region Commands
        #endregion
        #region Properties
        public string Title
        {
            get => _title;
            set
            {
                bool changed = false;

                // The comparison ignores case, so renaming "General" to "GENERAL" neither stores
                // the new text nor raises a change notification.
                if ( !string.Equals( this._title, value, System.StringComparison.InvariantCultureIgnoreCase ) )
                {
                    changed = true;
                    this._title = value;
                }

                if ( changed )
                    OnPropertyChanged( nameof( Title ) );
            }
        }

        #endregion
    }
}
