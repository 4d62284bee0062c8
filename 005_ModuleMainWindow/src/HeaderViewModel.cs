using System;
using Prism.Commands;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;

namespace ModuleMainWindow
{
    /// <summary>
    /// View model of the header's search box: its text is the content service's filter, a text
    /// shows the search page and clearing it returns to the page shown before. The search hotkey
    /// focuses the box.
    /// </summary>
    public class HeaderViewModel : BaseViewModel, IHeaderViewModel
    {
        private readonly IContentService _contentService;
        private readonly ContentViewModel _contentViewModel;
        private readonly IHotkeyService _hotkeyService;
        private string _filterText;
        private bool _isSearchFilterFocused;

        public HeaderViewModel(IContentViewModel contentViewModel)
        {
            _contentViewModel = contentViewModel as ContentViewModel ?? throw new ArgumentNullException(nameof(contentViewModel));
            var client = ModuleMainWindowModule.Client;
            _contentService = client.ContentService;
            _hotkeyService = client.HotkeyService;
            if (_hotkeyService != null)
                _hotkeyService.HotkeyDetected += OnHotkeyDetected;

            ClearSearchFilterCommand = new DelegateCommand(FocusAndClearSearchFilter);
        }

        public DelegateCommand ClearSearchFilterCommand { get; }

        public string FilterText
        {
            get => _filterText;
            set
            {
                if (!Set(ref _filterText, value))
                    return;

                _contentService.FilterText = value;
                if (!string.IsNullOrEmpty(value))
                    _contentViewModel.ShowSearchPage();
                else if (_contentViewModel.ActivePage == _contentViewModel.SearchPage)
                    _contentViewModel.ReactivateFirstNonSearchView();
            }
        }

        /// <summary>
        /// The view moves the keyboard focus to the search box when this turns true.
        /// </summary>
        public bool IsSearchFilterFocused
        {
            get => _isSearchFilterFocused;
            set => Set(ref _isSearchFilterFocused, value);
        }

        public void FocusSearchFilter()
        {
            // Raised even when already set, so the view focuses the box again.
            Set(ref _isSearchFilterFocused, true, true, nameof(IsSearchFilterFocused));
        }

        public void FocusAndClearSearchFilter()
        {
            FilterText = string.Empty;
            FocusSearchFilter();
        }

        public void UnfocusAndClearSearchFilter()
        {
            FilterText = string.Empty;
            IsSearchFilterFocused = false;
        }

        private void OnHotkeyDetected(object sender, HotkeyDetectedEventArgs e)
        {
            if (e.Action == HotkeyAction.FocusSearchFilter && e.State == HotkeyState.Down)
                RunOnUiThread(FocusSearchFilter);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _hotkeyService != null)
                _hotkeyService.HotkeyDetected -= OnHotkeyDetected;

            base.Dispose(disposing);
        }
    }
}
