using System.Windows.Controls;

namespace ModuleMainWindow
{
    /// <summary>
    /// The shell's main content: the login, password, overview and content regions, of which the
    /// view model shows one.
    /// </summary>
    public partial class MainContentView : UserControl, IMainContentView
    {
        public MainContentView()
        {
            InitializeComponent();
        }

        public MainContentView(IMainContentViewModel viewModel) : this()
        {
            this.ViewModel = viewModel;
        }

        public IMainContentViewModel ViewModel
        {
            get { return (IMainContentViewModel)DataContext; }
            set { DataContext = value; }
        }
    }
}
