/*
 * Code-behind for the planned-calls content view; the second constructor assigns the given model,
 * and ViewModel stores it in DataContext for the XAML bindings.
 */
using System.Windows;
using System.Windows.Controls;

namespace ModuleMainWindow
{
    /// <summary>
    ///     Interaction logic for PlannedCallsContentView.xaml
    /// </summary>
    public partial class PlannedCallsContentView : UserControl
    {
        public PlannedCallsContentView()
        {
            this.InitializeComponent();
        }

        public PlannedCallsContentView(IPlannedCallsContentViewModel viewModel)
        {
            this.InitializeComponent();
            this.ViewModel = viewModel;
        }

        /// <summary>
        /// The getter casts DataContext and throws InvalidCastException if a non-null object of
        /// another type was assigned.
        /// </summary>
        public IPlannedCallsContentViewModel ViewModel
        {
            get => (IPlannedCallsContentViewModel) this.DataContext;
            set => this.DataContext = value;
        }
    }
}
