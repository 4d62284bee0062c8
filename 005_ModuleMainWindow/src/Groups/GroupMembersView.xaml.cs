/*
 * A WPF control that keeps its view model as its DataContext, which its markup bindings resolve
 * against.
 */
using System.Windows.Controls;

namespace ModuleMainWindow.Groups
{
    /// <summary>
    /// Interaction logic for GroupMembersView.xaml
    /// </summary>
    public partial class GroupMembersView : UserControl
    {
        public GroupMembersView()
        {
            InitializeComponent();
        }

        public GroupMembersView(GroupMembersViewModel viewModel)
        {
            InitializeComponent();
            this.ViewModel = viewModel;
        }

        public GroupMembersViewModel ViewModel
        {
            // An inherited parent DataContext of another type makes this cast throw.
            get => (GroupMembersViewModel) this.DataContext;
            set => this.DataContext = value;
        }
    }
}
