using System;
using System.Windows;

namespace ModuleMainWindow
{
    /// <summary>
    /// Interaction logic for FeedbackWindow.xaml: the feedback view in a window of its own.
    /// </summary>
    public partial class FeedbackWindow : Window
    {
        /// <summary>
        /// The window owns the view model and disposes it when it closes.
        /// </summary>
        public FeedbackWindow(FeedbackWindowViewModel viewModel)
        {
            InitializeComponent();

            ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            Closed += OnWindow_Closed;
        }

        private void OnWindow_Closed(object sender, EventArgs e)
        {
            var viewModel = ViewModel;
            ViewModel = null;
            if (viewModel != null)
            {
                Closed -= OnWindow_Closed;
                viewModel.Dispose();
            }
        }

        public FeedbackWindowViewModel ViewModel
        {
            get => DataContext as FeedbackWindowViewModel;
            set => DataContext = value;
        }
    }
}
