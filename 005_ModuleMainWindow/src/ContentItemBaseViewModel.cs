using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Welnolin;
using ModuleMainWindow.CommonViews;
using ModuleMainWindow.Voicemail;
using Prism.Commands;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    public abstract class ContentItemBaseViewModel : BaseViewModel, ISearchMenuContext
    {
        /// <summary>
        /// Set only by a Dispose(true) call; it stops the cleanup from running again.
        /// </summary>
        private bool _disposed;
        
        /// <summary>
        /// Log writer shared with derived classes, opened under the ContentService name.
        /// </summary>
        protected readonly Welnolin.LogWriter p_log;
        /// <summary>
        /// View model of the warning dialog currently shown by ShowWarning, or null. It is cleared
        /// when that dialog closes and on dispose.
        /// </summary>
        private WarningDialogViewModel _warningDialogViewModel;
        private string _title = "";
        private string _subTitle = "";
        private string _subSubtitle = "";
        private string _subsubSubtitle = "";
        private string _glyph;
        private BitmapImage _image;
        private Brush _imageBackground;
        private string _toolTip = "";
        private bool _toolTipEnabled;
        private readonly IExternalWebSearchService _searchService;
        private ContextMenuItemViewModel<object> _searchMenuItem;
        private string _searchParameter;

        public TooltipViewModel Tooltip { get; } = new TooltipViewModel();

        /// <summary>
        /// Entries for the item's context menu. Derived classes add to it, and HaveContextMenu is
        /// computed from it.
        /// </summary>
        public ObservableCollection<ContextMenuItemViewModel<object>> ContextMenuItems { get; } = new ObservableCollection<ContextMenuItemViewModel<object>>();

        protected ContentItemBaseViewModel()
        {
            p_log = Welnolin.Platform.Current.GetLogWriter("ContentService");

            TitleView = new TitleViewModel();
            SubtitleView = new SubtitleViewModel();
            Sub2titleView = new Sub2titleViewModel();
            Sub3titleView = new Sub3titleViewModel();
            Sub4titleView = new Sub3titleViewModel();

            // Taken once from the module's client, so the constructor and Dispose reach the same
            // provider and the handler added below is the one removed.
            _searchService = ModuleMainWindowModule.Client.ExternalWebSearchService;

            SearchCommand = new DelegateCommand<object>(OnSearch, CanSearch);
            ClickCommand = new DelegateCommand<object>(OnClickCommand, CanClickCommand);
            DoubleClickCommand = new DelegateCommand<object>(OnDoubleClickCommand, CanDoubleClickCommand);

            // Removed again in Dispose(true); until then the provider holds a reference to this
            // item.
            _searchService.WebserviceProvider.PropertyChanged += WebserviceProvider_PropertyChanged;
        }

        /// <summary>
        /// Shows the given warning modally over the window of NavigationContext. Throws
        /// InvalidOperationException when no context or window is set. ShowDialog blocks until the
        /// dialog closes.
        /// </summary>
        protected void ShowWarning(WarningDialogViewModel warningViewModel)
        {
            Window owner = NavigationContext?.GetWindow();
            if (owner == null)
                throw new InvalidOperationException("ViewModel does not have any NavigationViewModel assigned..");

            var ownerWindow = owner;
            var warningDialog = new WarningDialog(warningViewModel)
            {
                Owner = ownerWindow,
                WindowStartupLocation = WindowStartupLocation.Manual,
                ShowInTaskbar = false,
                Topmost = false
            };
            // Registered before the dialog is shown, so the field is reset to null once the dialog
            // closes.
            warningViewModel.Closing += (o, e) => _warningDialogViewModel = null;
            _warningDialogViewModel = warningViewModel;
            warningDialog.ShowDialog();
        }

        /// <summary>
        /// Unlike the other Set* methods, this one raises a Glyph change, but it does not raise
        /// HaveGlyph.
        /// </summary>
        public void SetGlyph(string glyph)
        {
            _glyph = glyph;
            OnPropertyChanged(nameof(Glyph));
        }
        /// <summary>
        /// SetImage, SetTitle and the subtitle setters below store the value without raising
        /// PropertyChanged. Use the matching properties when bound views must update.
        /// </summary>
        public void SetImage(BitmapImage image)
        {
            _image = image;
        }
        public void SetTitle(string title)
        {
            _title = title;
        }
        public void SetSubtitle(string title)
        {
            _subTitle = title;
        }
        public void SetSubSubtitle(string title)
        {
            _subSubtitle = title;
        }
        public void SetSubSubSubtitle(string title)
        {
            _subsubSubtitle = title;
        }

        public string Title
        {
            get => _title;
            set => Set(ref _title, value, false, nameof(Title));
        }

        /// <summary>
        /// Also raises HaveSubtitle, since HaveSubtitle is derived from the same field.
        /// </summary>
        public string Subtitle
        {
            get => _subTitle;
            set
            {
                if (_subTitle != value)
                {
                    _subTitle = value;
                    OnPropertyChanged(nameof(Subtitle));
                    OnPropertyChanged(nameof(HaveSubtitle));
                }
            }
        }


        public string SubSubtitle
        {
            get => _subSubtitle;
            set
            {
                if (_subSubtitle != value)
                {
                    _subSubtitle = value;
                    OnPropertyChanged(nameof(SubSubtitle));
                    OnPropertyChanged(nameof(HaveSubSubtitle));
                }
            }
        }


        public string SubSubSubtitle
        {
            get => _subsubSubtitle;
            set
            {
                if (_subsubSubtitle != value)
                {
                    _subsubSubtitle = value;
                    OnPropertyChanged(nameof(SubSubSubtitle));
                    OnPropertyChanged(nameof(HaveSubSubSubtitle));
                }
            }
        }


        /// <summary>
        /// Computed from the fields on each read. The subtitle-level setters raise their Have*
        /// events, but the Title setter does not raise HaveTitle.
        /// </summary>
        public bool HaveTitle => !String.IsNullOrEmpty(_title);

        public bool HaveSubtitle => !String.IsNullOrEmpty(_subTitle);

        public bool HaveSubSubtitle => !String.IsNullOrEmpty(_subSubtitle);

        public bool HaveSubSubSubtitle => !String.IsNullOrEmpty(_subsubSubtitle);

        /// <summary>
        ///     Use the text view views in your xaml to demand a separate subtext style.
        /// </summary>
        public TitleViewModel TitleView { get; }

        public SubtitleViewModel SubtitleView { get; }

        public Sub2titleViewModel Sub2titleView { get; }

        public Sub3titleViewModel Sub3titleView { get; }

        public Sub3titleViewModel Sub4titleView { get; }

        public bool HaveImage => _image != null;

        public bool HaveGlyph => !String.IsNullOrEmpty(_glyph);

        public BitmapImage Image
        {
            get => _image;

            set
            {
                var uriStringFirst = _image?.UriSource?.AbsolutePath;
                var uriStringLast = value?.UriSource?.AbsolutePath;

                // Stores the new image unless both the old and the new image have the same
                // UriSource path, compared ignoring case. Example: old '/img/A.png' and new
                // '/IMG/a.png' count as equal, so nothing changes. If the old image is null or has
                // no UriSource, the new value is always taken, and a null new value replaces a
                // non-null old one.
                if (uriStringFirst == null || !String.Equals(uriStringFirst, uriStringLast, StringComparison.InvariantCultureIgnoreCase))
                {
                    _image = value;
                    OnPropertyChanged(nameof(Image));
                    OnPropertyChanged(nameof(HaveImage));
                }
            }
        }

        public string Glyph
        {
            get => _glyph;

            set
            {
                if (_glyph != value)
                {
                    _glyph = value;
                    OnPropertyChanged(nameof(Glyph));
                    OnPropertyChanged(nameof(HaveGlyph));
                    OnPropertyChanged(nameof(HaveImage));
                }
            }
        }

        public Brush ImageBackground
        {
            get => _imageBackground;
            protected set
            {
                // Compares by reference, so a different Brush instance with the same color still
                // counts as a change.
                if (!ReferenceEquals(value, _imageBackground))
                {
                    _imageBackground = value;
                    OnPropertyChanged(nameof(ImageBackground));
                }
            }
        }

        public string ToolTip
        {
            get => _toolTip;

            set
            {
                if (_toolTip != value)
                {
                    _toolTip = value;
                    // Derived before the ToolTip event is raised; blank or whitespace-only text
                    // such as "  " disables the tooltip.
                    ToolTipEnabled = !string.IsNullOrWhiteSpace(value);
                    OnPropertyChanged(nameof(ToolTip));
                }
            }
        }

        public bool ToolTipEnabled
        {
            get => _toolTipEnabled;

            set
            {
                if (_toolTipEnabled != value)
                {
                    _toolTipEnabled = value;
                    OnPropertyChanged(nameof(ToolTipEnabled));
                }
            }
        }

        /// <summary>
        /// Supplies the owner window for ShowWarning; cleared on dispose.
        /// </summary>
        public INavigationContext NavigationContext { get; set; }

        /// <summary>
        /// Read live from the module's client on every access. No change event is raised here when
        /// the provider is switched on or off.
        /// </summary>
        public bool IsSearchEnabled => ModuleMainWindowModule.Client.ExternalWebSearchService.WebserviceProvider.IsEnabled;

        public ContextMenuItemViewModel<object> SearchMenuItem
        {
            get => _searchMenuItem;
            set => Set(ref _searchMenuItem, value, false, nameof(SearchMenuItem));
        }

        public bool HaveContextMenu => ContextMenuItems.Any();

        public DelegateCommand<object> ClickCommand { get; set; }
        public DelegateCommand<object> DoubleClickCommand { get; set; }
        public DelegateCommand<object> SearchCommand { get; }

        public string SearchParameter
        {
            get => _searchParameter;
            set
            {
                // The refresh depends on the result of Set, so CanExecute is queried again only
                // when Set returns true.
                if (Set(ref _searchParameter, value, false, nameof(SearchParameter)))
                    SearchCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Search is available exactly while the provider is enabled; derived classes may narrow
        /// this.
        /// </summary>
        protected virtual bool CanSearch(object arg)
        {
            return _searchService.WebserviceProvider.IsEnabled;
        }

        /// <summary>
        /// When invoked from a search menu entry, it first re-marks the entries for that entry's
        /// service and sets that service as the one to use. It then starts the search with
        /// SearchParameter. The task is started with Forget and not awaited, so the command returns
        /// at once.
        /// </summary>
        protected virtual void OnSearch(object obj)
        {
            if (obj is SearchMenuItem searchMenu)
            {
                ContextMenuBuilder.UpdateSearchMenuItemCheckStates(this, searchMenu.Service);

                if (searchMenu.Service != null)
                    _searchService.WebserviceProvider.SetServiceToUse(searchMenu.Service, true);
            }

            _searchService.SearchAsync(SearchParameter).Forget();
        }

        /// <summary>
        /// Hooks for derived classes. The base click and double-click actions do nothing and are
        /// always executable.
        /// </summary>
        protected virtual void OnClickCommand(object arg)
        {
        }

        protected virtual bool CanClickCommand(object arg)
        {
            return true;
        }

        protected virtual void OnDoubleClickCommand(object arg)
        {
        }

        protected virtual bool CanDoubleClickCommand(object arg)
        {
            return true;
        }

        // Subscribe to change of what active service is per media service
        private void WebserviceProvider_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Ignores events with missing arguments, and events whose sender is not an
            // IExternalWebServiceProvider.
            if (sender == null || e == null)
                return;

            var provider = (sender as IExternalWebServiceProvider);
            if (provider == null)
                return;

            var service = provider.ActiveService;

            // This are probably not running on UI Thread and it may update and change list items, so
            // there is a risk for thwreading errors and data inconcistency. Run it on the UI-thread
            if (e.PropertyName == nameof(provider.ActiveService))
                LanbeNoObject.RunOnUiThread(ContextMenuBuilder.UpdateSearchMenuItemCheckStates, this, service);
        }

        /// <summary>
        /// Dispose(true) detaches from the provider and drops the dialog and navigation references.
        /// The base class then runs its own cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                _warningDialogViewModel = null;
                NavigationContext = null;
                _searchService.WebserviceProvider.PropertyChanged -= WebserviceProvider_PropertyChanged;
            }

            // The flag takes the value of disposing, so only a Dispose(true) call stops later
            // calls from repeating the cleanup.
            _disposed = disposing;
            base.Dispose(disposing);
        }
    }
}
