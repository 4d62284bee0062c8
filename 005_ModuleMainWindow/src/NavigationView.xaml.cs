/*
 * A WPF user control that keeps its view model in DataContext; the injecting constructor chains to
 * the parameterless one, so the XAML is loaded before the view model is assigned.
 */
using LanbeNo.Ui.Infrastructure;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Unity;
using LanbeNo.Ui.Services;

namespace ModuleMainWindow
{
    public partial class NavigationView : UserControl, INavigationView
    {
        public NavigationView()
        {
            InitializeComponent();
        }

        public NavigationView(INavigationViewModel viewModel) : this()
        {
            this.ViewModel = viewModel;
        }

        public INavigationViewModel ViewModel
        {
            // A null DataContext returns null, but a DataContext of any other type, including one
            // inherited from a parent element, makes this cast throw InvalidCastException.
            get { return (INavigationViewModel)DataContext; }
            set { DataContext = value; }
        }
    }
}
