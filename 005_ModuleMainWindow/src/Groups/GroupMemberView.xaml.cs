/*
 * Code-behind for a group-member WPF control; the constructor that takes a view model stores it as
 * DataContext, which the ViewModel property reads back.
 */
using System.Windows.Controls;

namespace ModuleMainWindow.Groups
{
    public partial class GroupMemberView : UserControl
    {
        /// <summary>
        /// Without an explicit view model, DataContext may be inherited from a parent element, and
        /// the ViewModel getter then casts that inherited value.
        /// </summary>
        public GroupMemberView()
        {
            InitializeComponent();
        }

        public GroupMemberView(GroupMemberViewModel viewModel)
        {
            InitializeComponent();
            ViewModel = viewModel;
        }

        public GroupMemberViewModel ViewModel
        {
            get
            {
                return (GroupMemberViewModel)this.DataContext;
            }
            set
            {
                this.DataContext = value;
            }
        }
    }
}
