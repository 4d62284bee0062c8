namespace ModuleMainWindow
{
    using LanbeNo.Ui.Infrastructure;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for ChangePasswordView.xaml
    /// </summary>
    public partial class ChangePasswordView : UserControl, IChangePasswordView
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ChangePasswordView"/> class.
        /// </summary>
        public ChangePasswordView()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ChangePasswordView"/> class.
        /// </summary>
        /// <param name="viewModel">The view model.</param>
        public ChangePasswordView(IChangePasswordViewModel viewModel)
        {
            this.InitializeComponent();
            // The view model becomes the DataContext, so the bindings in the XAML, such as
            // CancelChangePasswordCommand, resolve against it.
            this.ViewModel = viewModel;
        }

        /// <summary>
        /// Gets or sets the ViewModel
        /// </summary>
        public IViewModel ViewModel
        {
            // Returns null when the DataContext was set to something that does not implement
            // IViewModel.
            get { return this.DataContext as IViewModel; }
            set
            {
                this.DataContext = value;
            }
        }
    }
}
