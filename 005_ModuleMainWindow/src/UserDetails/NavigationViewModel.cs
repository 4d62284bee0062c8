/*
 * Keeps the visible list of enabled categories and the single selected category for the details
 * window. ReloadCategories copies the enabled entries from the window view model's full list and
 * selects the first one. Setting SelectedCategory clears the old entry's flag, sets the new one
 * and asks the window's content view model to load it. The window view model is held through a
 * weak reference, so both paths skip that work once it is gone.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Prism.Commands;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.UserDetails
{
    public sealed class NavigationViewModel : BaseViewModel
    {

        public ObservableCollection<CategoryViewModel> Categories { get; } = new ObservableCollection<CategoryViewModel>();

        public NavigationViewModel(DetailsWindowViewModel windowViewModel)
        {
            // The reference is weak so that this child, created by the window view model, does not
            // keep it alive through this field.
            _weakWindowViewModel = new WeakReference<DetailsWindowViewModel>(windowViewModel);
            ClickCommand = new DelegateCommand(OnClick, CanClick);
        }

        private bool CanClick()
        {
            return true;
        }

        private void OnClick()
        {
        }

        public DelegateCommand ClickCommand { get; }

        public CategoryViewModel SelectedCategory
        {
            get { return _selectedCategory; }
            set
            {
                var currentCategory = _selectedCategory;
                // The comparison is by reference, so reselecting the current entry neither
                // notifies nor reloads the content.
                if (!ReferenceEquals(currentCategory, value))
                {
                    if (currentCategory is object)
                    {
                        currentCategory.IsSelected = false;
                    }

                    _selectedCategory = value;
                    OnPropertyChanged(nameof(SelectedCategory));

                    if (value is object)
                    {
                        value.IsSelected = true;

                        if (_weakWindowViewModel.TryGetTarget(out DetailsWindowViewModel vm))
                        {
                            vm.Content.LoadCategory(value);
                        }
                    }
                }
            }
        }

        private CategoryViewModel _selectedCategory;
        private WeakReference<DetailsWindowViewModel> _weakWindowViewModel;
        public CategoryViewModel OtherDevicesCategory { get; set; }

        internal void ReloadCategories()
        {
            if (!_weakWindowViewModel.TryGetTarget(out DetailsWindowViewModel vm))
            {
                return;
            }
            var allCategories = vm.Categories;

            Categories.Clear();

            // This is a deferred query that is enumerated twice, by AddRange and by
            // FirstOrDefault, so each category's IsEnabled delegate runs twice per reload.
            var copies = allCategories.Where(c => c.IsEnabled);
            Categories.AddRange(copies);

            var selectedCategory = copies.FirstOrDefault();

            // When no category is enabled, the previous SelectedCategory remains set while the
            // visible list is empty.
            if (selectedCategory is object)
            {
                SelectedCategory = selectedCategory;
            }

            return;
        }

        internal DetailsWindowViewModel Window
        {
            get
            {
                _weakWindowViewModel.TryGetTarget(out DetailsWindowViewModel vm);
                return vm;
            }
        }
    }
}
