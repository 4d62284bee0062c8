/*
 * Code-behind for a WPF control whose view model lives only in DataContext, so XAML bindings and
 * the ViewModel property share one object.
 */
using System.Windows.Controls;

namespace ModuleMainWindow.Groups
{
    public partial class GroupInformationView : UserControl
    {
        public GroupInformationView()
        {
            InitializeComponent();
        }
        public GroupInformationView(GroupInformationViewModel viewModel)
        {
            InitializeComponent();
            ViewModel = viewModel;
        }

        public GroupInformationViewModel ViewModel
        {
            get
            {
                // A direct cast: a null DataContext gives null, and any other DataContext type
                // throws InvalidCastException.
                return (GroupInformationViewModel)this.DataContext;
            }
            set
            {
                this.DataContext = value;
            }
        }
    }
}
