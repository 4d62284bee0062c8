using System.Windows.Controls;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    /// <summary>
    /// Interaction logic for ContentView.xaml: shows the active page of the content view model.
    /// </summary>
    public partial class ContentView : UserControl
    {
        public ContentView()
        {
            InitializeComponent();
        }

        public ContentView(IContentViewModel viewModel) : this()
        {
            ViewModel = viewModel;
        }

        public IContentViewModel ViewModel
        {
            get => DataContext as IContentViewModel;
            set => DataContext = value;
        }
    }
}
