/*
 * A WPF user control that keeps its CallMemberViewModel in DataContext, so the XAML bindings
 * resolve against whichever model is assigned.
 */
using System.Windows.Controls;

namespace ModuleMainWindow.CallWindow2
{
    /// <summary>
    /// CallMemberView.xaml 的交互逻辑
    /// </summary>
    public partial class CallMemberView : UserControl
    {
        public CallMemberView()
        {
            InitializeComponent();
        }
        public CallMemberView(CallMemberViewModel viewModel)
        {
            InitializeComponent();
            ViewModel = viewModel;
        }

        public CallMemberViewModel ViewModel
        {
            get
            {
                // The cast throws if DataContext holds another type, and returns null when
                // DataContext is unset.
                return (CallMemberViewModel)DataContext;
            }
            set
            {
                DataContext = value;
            }
        }

    }
}
