/*
 * Drives the settings navigation list by holding the categories, tracking which one is selected,
 * and asking the window view model to load the selected category into its settings. The window
 * view model is held only through a weak reference. If it has been collected, selection still
 * updates the IsSelected flags but nothing is loaded, and ReloadCategories returns without doing
 * anything. ReloadCategories should run once the window's Categories are ready. It adds them to
 * Items and selects the first, which also loads that category.
 */
using ModuleMainWindow.CommonViews;
using Prism.Commands;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;

namespace ModuleMainWindow.Settings
{
    public sealed class SettingsNavigationViewModel : BaseViewModel
    {
        #region Fields
        private SettingsCategoryViewModel _selectedItem;

        /// <summary>
        /// Held weakly, so this object does not keep the window view model alive; each use must go
        /// through TryGetTarget.
        /// </summary>
        private System.WeakReference<SettingsWindowViewModel> _weakWindowViewModel;
        #endregion
        #region Properties
        public ObservableCollection<SettingsCategoryViewModel> Items { get; } = new ObservableCollection<SettingsCategoryViewModel>();
        #endregion
        #region ctor
        public SettingsNavigationViewModel( IClientService clientService, SettingsWindowViewModel windowViewModel )
        {
            this.ClickCommand = new DelegateCommand(this.OnClick, this.CanClick );
            this.VersionInfo = new VersionControlViewModel(clientService);
            this._weakWindowViewModel = new System.WeakReference<SettingsWindowViewModel>(windowViewModel);
        }
        #endregion

        #region Simple methods
        private bool CanClick()
        {
            return true;
        }
        private void OnClick()
        {
          
        }

        #endregion

        public Prism.Commands.DelegateCommand ClickCommand { get; }

        public SettingsCategoryViewModel/*!*/ SelectedItem
        {
            get => this._selectedItem;
            set
            {
                var previousValue = this._selectedItem;

                // References are compared, so assigning the already selected category again does
                // nothing and does not reload it.
                if (previousValue != value)
                {
                    // 'Turn off' selected state for previously selected item.
                    if (previousValue != null)
                    {
                        previousValue.IsSelected = false;
                    }

                    // Remember the new selected item.
                    this._selectedItem = value;

                    // The notification is raised before the new item is marked selected and before
                    // its settings are loaded.
                    this.OnPropertyChanged(nameof(SelectedItem));

                    if (value != null)
                    {
                        // 'turn on' selected state for new item
                        value.IsSelected = true;

                        // If the window view model is gone, the selection still changes but no
                        // category content is loaded.
                        if ( this._weakWindowViewModel.TryGetTarget( out var windowViewModel ) )
                        {
                            windowViewModel.Settings.LoadCategory( value );
                        }
                    }
                }
            }
        }

        public VersionControlViewModel/*!*/ VersionInfo { get; }

        internal void ReloadCategories()
        {
            if ( !this._weakWindowViewModel.TryGetTarget( out var windowViewModel ) )
                return;

            var categories = windowViewModel.Categories;

            this.Items.AddRange( categories );

            // Assigning SelectedItem here also loads that category through the setter. With an
            // empty category list nothing is selected.
            var default_cat = categories.FirstOrDefault();

            if (default_cat != null)
                this.SelectedItem = default_cat;
        }
    }
}
