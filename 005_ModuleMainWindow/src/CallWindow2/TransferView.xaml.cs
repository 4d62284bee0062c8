/*
 * WPF user control that keeps its view model in DataContext, so the XAML bindings and the
 * ViewModel property share one object.
 */
using System.Windows.Controls;

namespace ModuleMainWindow.CallWindow2
{
    /// <summary>
    /// Interaction logic for TransferView.xaml
    /// </summary>
    public partial class TransferView : UserControl
    {
        public TransferView()
        {
            this.InitializeComponent();
        }

        public TransferView(TransferViewModel viewModel)
        {
            this.InitializeComponent();
            // Set after InitializeComponent so the loaded XAML binds to this view model.
            ViewModel = viewModel;
        }

        public TransferViewModel ViewModel
        {
            // Returns null when DataContext is null, and the cast throws if it holds another type.
            get => (TransferViewModel) this.DataContext;
            set => this.DataContext = value;
        }
    }
}
