using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Welnolin;
using ModuleMainWindow.CommonViews;

namespace ModuleMainWindow
{
    /// <summary>
    /// Base of the list pages: the items, the placeholder shown while the list is empty, the
    /// selected item, and the window context handed to the items.
    /// </summary>
    public abstract class ContentPageBaseViewModel<T> : ContentPageViewModel where T : ContentItemBaseViewModel
    {
        protected readonly LogWriter p_log;
        private T _selectedItem;

        protected ContentPageBaseViewModel(LogWriter log) : base(log)
        {
            p_log = log;
            NoContentViewModel = new MissingContentItemViewModel("");
            Content.CollectionChanged += (s, e) => OnPropertyChanged(nameof(IsEmpty));
        }

        public ObservableCollection<T> Content { get; } = new ObservableCollection<T>();

        public bool IsEmpty => !Content.Any();

        public MissingContentItemViewModel NoContentViewModel { get; }

        public INavigationContext NavigationContext { get; set; }

        public T SelectedItem
        {
            get => _selectedItem;
            set
            {
                var current = _selectedItem;
                if (Set(ref _selectedItem, value))
                {
                    if (current != null)
                        current.IsSelected = false;
                    if (value != null)
                        value.IsSelected = true;
                }
            }
        }

        /// <summary>
        /// Drops, and disposes, the rows whose object is not among the given ids.
        /// </summary>
        protected void RemoveAllExcept(HashSet<string> ids)
        {
            foreach (var stale in Content.Where(vm => !ids.Contains(vm.ObjectId)).ToList())
            {
                Content.Remove(stale);
                stale.Dispose();
            }
        }

        /// <summary>
        /// Inserts the row after the rows whose title sorts before or equal to its own.
        /// </summary>
        protected void InsertByTitle(T viewModel)
        {
            var index = 0;
            while (index < Content.Count && string.Compare(Content[index].Title, viewModel.Title, StringComparison.CurrentCultureIgnoreCase) <= 0)
                index++;
            Content.Insert(index, viewModel);
        }

        public override void SelectFirstItem()
        {
            SelectedItem = Content.FirstOrDefault();
        }
    }
}
