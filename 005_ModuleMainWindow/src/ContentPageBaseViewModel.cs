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

        public override void SelectFirstItem()
        {
            SelectedItem = Content.FirstOrDefault();
        }
    }
}
