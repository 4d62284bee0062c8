/*
 * Links the header view to its view model: the ViewModel property reads and writes the
 * DataContext, and each DataContext change moves the PropertyChanged handler from the old
 * HeaderViewModel to the new one. When IsSearchFilterFocused changes to true, keyboard focus goes
 * to FilterTextBox.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow {
  public partial class HeaderView : UserControl, IHeaderView {
    public HeaderView() {
      InitializeComponent();
      DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// The view model asks for the search box's focus through IsSearchFilterFocused.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
      // Detaching the old view model stops it from moving focus in a view it no longer backs.
      if (e.OldValue is HeaderViewModel oldViewModel)
        oldViewModel.PropertyChanged -= OnViewModelPropertyChanged;
      // A view model that is not a HeaderViewModel gets no handler, so it cannot move focus.
      if (e.NewValue is HeaderViewModel newViewModel)
        newViewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e) {
      if (e.PropertyName == nameof(HeaderViewModel.IsSearchFilterFocused) && ((HeaderViewModel)sender).IsSearchFilterFocused)
        Keyboard.Focus(FilterTextBox);
    }

    public HeaderView(IHeaderViewModel viewModel) : this() {
      ViewModel = viewModel;
    }

    #region IHeaderView Members

    public IHeaderViewModel ViewModel {
      get { return (IHeaderViewModel)DataContext; }
      set { DataContext = value; }
    }

    #endregion
  }
}
