/*
 * Code-behind for a schedule view; its ViewModel property reads and writes DataContext, so XAML
 * bindings see whatever model is assigned.
 */
using System.Windows;
using System.Windows.Controls;

namespace ModuleMainWindow
{
    public partial class DiversionContentScheduleView
    {
        public DiversionContentScheduleView()
        {
            InitializeComponent();
        }

        public DiversionContentScheduleView(DiversionContentScheduleViewModel viewModel)
        {
            InitializeComponent();
            ViewModel = viewModel;
        }

        /// <summary>
        /// The getter casts DataContext, so it throws if a non-null object of another type was set.
        /// </summary>
        public DiversionContentScheduleViewModel ViewModel
        {
            get => (DiversionContentScheduleViewModel) DataContext;
            set => DataContext = value;
        }
    }
}
