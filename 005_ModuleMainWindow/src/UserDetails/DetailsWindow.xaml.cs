using System;

namespace ModuleMainWindow.UserDetails
{
    /// <summary>
    /// Interaction logic for DetailsWindow.xaml
    /// </summary>
    public partial class DetailsWindow : BaseWindow
    {
        /// <summary>
        /// The view model is required and becomes the DataContext; the window's activation events
        /// are routed to it for the always-on-top handling.
        /// </summary>
        public DetailsWindow(DetailsWindowViewModel viewModel)
        {
            InitializeComponent();

            ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));

            // This window cannot be reused, so we want to dipose it when it's closing.
            this.Closed += OnWindow_Closed;

            // Hook this window to make the view model stay always on top on this window
            Deactivated += viewModel.OnWindowDeactivated;
            Activated += viewModel.OnWindowActivated;
        }

        private void OnWindow_Closed(object sender, EventArgs e)
        {
            // ViewModel is cleared before disposing so bindings detach first and a second Closed
            // call finds null and does nothing.
            var tempVm = ViewModel;
            ViewModel = null;
            if (tempVm != null)
            {
                Closed -= OnWindow_Closed;

                // Unhook this window to make the view model stay always on top on this window
                Deactivated -= tempVm.OnWindowDeactivated;
                Activated -= tempVm.OnWindowActivated;

                // Do not forget to dispose it...
                tempVm.Dispose();
            }
        }

        /// <summary>
        /// Caption buttons are set here because the native window handle exists only from this
        /// point.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            SetWindowButtonsVisibility(minButtonVisibility: true, maxButtonVisibility: true, closeButtonVisibility: true);
        }

        public DetailsWindowViewModel ViewModel
        {
            get => (DetailsWindowViewModel)DataContext;
            set => DataContext = value;
        }
    }
}
