using System.Windows.Controls;

namespace ModuleMainWindow.Overview
{
    /// <summary>
    /// Interaction logic for OverviewView.xaml
    /// </summary>
    public partial class OverviewView : UserControl, IOverviewView
    {
        public OverviewView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The parameterless constructor runs first, so the XAML is loaded before the DataContext
        /// is set.
        /// </summary>
        public OverviewView(IOverviewViewModel viewModel) : this()
        {
            ViewModel = viewModel;
        }

        public IOverviewViewModel ViewModel
        {
            // ViewModel is the DataContext itself; any other kind of DataContext reads as null.
            get => DataContext as IOverviewViewModel;
            set => DataContext = value;
        }
    }
}
