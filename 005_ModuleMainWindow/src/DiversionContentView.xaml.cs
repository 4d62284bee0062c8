using System.Windows.Controls;

namespace ModuleMainWindow
{
    /// <summary>
    /// Interaction logic for DiversionContentView.xaml
    /// </summary>
    public partial class DiversionContentView : UserControl, IDiversionContentView
    {
        /// <summary>
        /// Leaves the DataContext to the page template that shows this view.
        /// </summary>
        public DiversionContentView()
        {
            InitializeComponent();
        }

        public DiversionContentView(IDiversionContentViewModel viewModel) : this()
        {
            ViewModel = viewModel;
        }

        public IDiversionContentViewModel ViewModel
        {
            get => DataContext as IDiversionContentViewModel;
            set => DataContext = value;
        }
    }
}
