/*
 * Code-behind for the login control. It uses a LoginViewModel as DataContext and calls the view
 * model's Activated when the control becomes visible and Deactivated when it is hidden.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    /// <summary>
    /// Interaction logic for LoginView.xaml
    /// </summary>
    public partial class LoginView : UserControl, ILoginView
    {
        public LoginView()
        {
            InitializeComponent();
            IsVisibleChanged += LoginView_IsVisibleChanged;
        }

        public LoginView(LoginViewModel viewModel)
        {
            InitializeComponent();
            ViewModel = viewModel;
            IsVisibleChanged += LoginView_IsVisibleChanged;
        }

        private void LoginView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The cast requires DataContext to be a LoginViewModel. With the parameterless
            // constructor, DataContext must be set before the visibility first changes.
            var vm = (LoginViewModel)ViewModel;

            if ((bool)e.NewValue)
            {
                vm.Activated();
                return;
            }

            vm.Deactivated();
        }

        public IViewModel ViewModel
        {
            get => (LoginViewModel)DataContext;
            set => DataContext = value;
        }
    }
}
