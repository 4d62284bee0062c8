/*
 * A WPF control whose typed ViewModel property only wraps DataContext and stores nothing of its
 * own.
 */
using System.Windows.Controls;

namespace ModuleMainWindow.Groups
{
    /// <summary>
    /// Interaction logic for GroupModesView.xaml
    /// </summary>
    public partial class GroupModesView : UserControl
    {
        public GroupModesView()
        {
            InitializeComponent();
        }

        public GroupModesView(GroupModesViewModel viewModel)
        {
            InitializeComponent();
            this.ViewModel = viewModel;
        }

        public GroupModesViewModel ViewModel
        {
            // Returns null when no DataContext is set, and throws InvalidCastException when it
            // holds another type.
            get => (GroupModesViewModel) this.DataContext;
            set => this.DataContext = value;
        }
    }
}
