using System.Windows.Controls;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow {
  public partial class HeaderView : UserControl, IHeaderView {
    public HeaderView() {
      InitializeComponent();
    }

    /// <summary>
    /// Setting the view model makes it the DataContext that XAML bindings resolve against.
    /// </summary>
    public HeaderView(IHeaderViewModel viewModel) : this() {
      ViewModel = viewModel;
    }

    #region IHeaderView Members

    public IHeaderViewModel ViewModel {
      // The cast throws if DataContext holds another type.
      get { return (IHeaderViewModel)DataContext; }
      set { DataContext = value; }
    }

    #endregion
  }
}
