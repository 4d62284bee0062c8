/*
 * A WPF user control that keeps its forward-target view model only as its DataContext.
 */
using System.Windows.Controls;

namespace ModuleMainWindow.Voicemail
{
    /// <summary>
    /// Interaction logic for GroupForwardView.xaml
    /// </summary>
    public partial class GroupForwardView : UserControl
    {
        public GroupForwardView()
        {
            InitializeComponent();
        }

        public GroupForwardView(ForwardTargetBaseViewModel viewModel)
        {
            InitializeComponent();
            // Set after InitializeComponent so the loaded XAML bindings resolve against this view
            // model.
            ViewModel = viewModel;
        }

        public ForwardTargetBaseViewModel ViewModel
        {
            // Null passes through, but a DataContext of another type, including one inherited from
            // a parent element, makes this cast throw.
            get { return (ForwardTargetBaseViewModel) DataContext; }
            set { DataContext = value; }
        }
    }
}
