/*
 * A WPF control that exposes its DataContext as a typed view model, settable through the
 * constructor or the property.
 */
using System.Windows.Controls;

namespace ModuleMainWindow.Groups
{
    /// <summary>
    /// Interaction logic for GroupModeView.xaml
    /// </summary>
    public partial class GroupModeView : UserControl
    {
        public GroupModeView()
        {
            // The parameterless constructor leaves ViewModel null unless a parent element supplies
            // a DataContext.
            InitializeComponent();
        }

        public GroupModeView(GroupModeViewModel viewModel)
        {
            InitializeComponent();
            this.ViewModel = viewModel;
        }

        public GroupModeViewModel ViewModel
        {
            get => (GroupModeViewModel) this.DataContext;
            set => this.DataContext = value;
        }
    }
}
