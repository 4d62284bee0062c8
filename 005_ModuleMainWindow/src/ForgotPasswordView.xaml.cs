using System.Windows.Controls;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    /// <summary>
    /// Interaction logic for ForgotPasswordView.xaml
    /// </summary>
    public partial class ForgotPasswordView : UserControl, IForgotPasswordView
    {
        public ForgotPasswordView()
        {
            InitializeComponent();
        }

        public ForgotPasswordView(IForgotPasswordViewModel viewModel) : this()
        {
            ViewModel = viewModel;
        }

        /// <summary>
        /// The view model is the DataContext. A DataContext that is not an IViewModel reads as
        /// null.
        /// </summary>
        public IViewModel ViewModel
        {
            get => DataContext as IViewModel;
            set => DataContext = value;
        }
    }
}
