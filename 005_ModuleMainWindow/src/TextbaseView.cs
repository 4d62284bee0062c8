/*
 * Base for small text view models that hold a display text, copy it to the clipboard, and start an
 * external web search for a separate SearchParameter. Setting Text refreshes HaveText and IsEmpty,
 * applies HideWhenEmpty to IsVisible, and makes the copy command query its availability again.
 * Setting SearchParameter does the same for the search command and IsSearchEnabled. Search is
 * possible only while the module's search provider is enabled and the parameter is not blank.
 */
using System;
using Welnolin;
using ModuleMainWindow.Voicemail;
using Prism.Commands;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    public abstract class TextbaseView : BaseViewModel
    {
        private string _text;
        private string _searchParameter;
        private bool _hideEmptyView;

        protected TextbaseView()
        {
            SearchCommand = new DelegateCommand<object>(OnSearch, CanSearch);
            CopyToClipboardCommand = new DelegateCommand<object>(OnCopyToClipboard, CanCopyToClipboard);
        }

        /// <summary>
        /// Read live on each access. Example: with the provider enabled and a parameter of "  ",
        /// the result is false.
        /// </summary>
        public bool IsSearchEnabled => ModuleMainWindowModule.Client.ExternalWebSearchService.WebserviceProvider.IsEnabled && !string.IsNullOrWhiteSpace(_searchParameter);

        public bool HideWhenEmpty
        {
            get => _hideEmptyView;
            set
            {
                if (_hideEmptyView != value)
                {
                    _hideEmptyView = value;
                    OnPropertyChanged(nameof(HideWhenEmpty));
                }
            }
        }

        public string Text
        {
            get => _text;

            set
            {
                // Case-insensitive comparison: changing "abc" to "ABC" keeps the stored "abc" and
                // raises no event.
                if (!String.Equals(_text, value, StringComparison.InvariantCultureIgnoreCase))
                {
                    _text = value;
                    OnPropertyChanged(nameof(Text));
                    OnPropertyChanged(nameof(HaveText));
                    OnPropertyChanged(nameof(IsEmpty));
                }

                // Runs on every set, even when the text was not replaced, so turning HideWhenEmpty
                // on takes effect with the next Text assignment.
                if (HideWhenEmpty)
                    IsVisible = !string.IsNullOrWhiteSpace(value);

                CopyToClipboardCommand.RaiseCanExecuteChanged();
            }
        }

        public bool HaveText => !String.IsNullOrEmpty(_text);

        public bool IsEmpty => String.IsNullOrEmpty(_text);

        public DelegateCommand<object> SearchCommand { get; }
        public DelegateCommand<object> CopyToClipboardCommand { get; }

        public string SearchParameter
        {
            get { return _searchParameter; }
            set
            {
                if (_searchParameter != value)
                {
                    _searchParameter = value;
                    OnPropertyChanged(nameof(SearchParameter));
                    SearchCommand.RaiseCanExecuteChanged();
                    // IsSearchEnabled depends on the parameter, so its change is raised here as
                    // well.
                    OnPropertyChanged(nameof(IsSearchEnabled));
                }
            }
        }

        protected bool CanCopyToClipboard(object obj)
        {
            return true;
        }

        protected void OnCopyToClipboard(object obj)
        {
            // Reads the field at call time. Empty or null text copies nothing, and clipboard
            // errors are logged under the error writer.
            var text = _text;

            if (string.IsNullOrEmpty(text))
                return;

            try
            {
                System.Windows.Clipboard.SetText(text);
            }
            catch (Exception ex)
            {
                var log = Welnolin.Platform.Current.GetLogWriter("error");
                log.Error("Error when copying to clipboard", ex);
            }
        }

        private bool CanSearch(object arg)
        {
            return IsSearchEnabled;
        }

        /// <summary>
        /// Checks availability again before starting. The returned task is not awaited.
        /// </summary>
        private void OnSearch(object obj)
        {
            var text = SearchParameter;
            if (CanSearch(text))
                ModuleMainWindowModule.Client.ExternalWebSearchService.SearchAsync(text);
        }
    }
}
