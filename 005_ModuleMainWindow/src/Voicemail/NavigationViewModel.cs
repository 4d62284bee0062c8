/*
 * Holds the category list of the recording details window and decides which page that window
 * shows. It reaches the window view model only through a weak reference, so it does not keep that
 * view model alive; each path that needs the window checks the reference and skips its window work
 * if the target is gone. Selecting a category flips the IsSelected flags and pushes the category's
 * content into CurrentPage. ReloadCategories rebuilds the list from the window's enabled
 * categories.
 */
using System;

namespace ModuleMainWindow.Voicemail
{
    #region Using Directives
    using Welnolin;
    using LanbeNo.Ui.Infrastructure;
    using Prism.Commands;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows;
    using Welnolin.CommonControls;
    #endregion

    public sealed class NavigationViewModel : BaseViewModel
	{
        #region Private Members
        private CategoryViewModel mSelectedCategory;
        WeakReference<RecordingDetailsWindowViewModel> _weakWindowViewModel;

        #endregion Private Members

        #region Constructor

        public NavigationViewModel(RecordingDetailsWindowViewModel windowViewModel)
        {
            this._weakWindowViewModel = new WeakReference<RecordingDetailsWindowViewModel>(windowViewModel);
            this.ClickCommand = new DelegateCommand(this.OnClick, this.CanClick);
        }

        private bool CanClick()
        {
            return true;
        }

        private void OnClick()
        {
            
        }
        #endregion Constructor

        #region Public Properties
        public DelegateCommand ClickCommand { get; }

        public ObservableCollection<CategoryViewModel> Categories { get; } = new ObservableCollection<CategoryViewModel>();

        public CategoryViewModel SelectedCategory
        {
            get { return this.mSelectedCategory; }
            // Assigning the current value again does nothing; otherwise the old category is
            // deselected, the change is announced, and only a non-null value becomes selected and
            // shown.
            set
            {
                var category = this.mSelectedCategory;

                if (category != value)
                {
                    if (category != null)
                        category.IsSelected = false;

                    this.mSelectedCategory = value;
                    this.OnPropertyChanged("SelectedCategory");

                    if (value != null)
                    {
                        value.IsSelected = true;

                        if (this._weakWindowViewModel.TryGetTarget(out RecordingDetailsWindowViewModel window))
                             window.CurrentPage = value.Content;
                    }

                }
            }
        }

        public CategoryViewModel OtherDevicesCategory { get; set; }

        #endregion Public Properties

        #region Internal Methods

        internal void ReloadCategories()
        {
            if (!this._weakWindowViewModel.TryGetTarget(out RecordingDetailsWindowViewModel window))
                return;

            // ToArray snapshots the source before Clear, so the source is not emptied mid-read
            // even when it is this same Categories collection.
            var existingCategories = window.Navigation.Categories.ToArray();
            this.Categories.Clear();

            // Where is deferred over the snapshot, so AddRange and FirstOrDefault each evaluate
            // it; with no enabled category the list ends up empty and the selection is left
            // unchanged.
            var newCategories = existingCategories.Where(c => c.IsEnabled);
            this.Categories.AddRange(newCategories);

            var selection = newCategories.FirstOrDefault();
            if (selection != null) this.SelectedCategory = selection;
        }

        #endregion Internal Methods
        #region Internal Properties
        /// <summary>
        /// Null once the window view model has been collected.
        /// </summary>
        internal RecordingDetailsWindowViewModel Window
        {
            get
            {
                this._weakWindowViewModel.TryGetTarget(out RecordingDetailsWindowViewModel window);
                return window;
            }
        }
        #endregion Internal Properties
    }
}
