using System;
using System.Windows;

namespace ModuleMainWindow.Settings
{
    /// <summary>
    /// Interaction logic for SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// The view model is the DataContext; its close request closes the window, and closing
        /// the window disposes it.
        /// </summary>
        public SettingsWindow(SettingsWindowViewModel viewModel)
        {
            InitializeComponent();

            ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            viewModel.CloseRequested += OnViewModel_CloseRequested;
            Closed += OnWindow_Closed;
        }

        private void OnViewModel_CloseRequested(object sender, EventArgs e)
        {
            Close();
        }

        private void OnWindow_Closed(object sender, EventArgs e)
        {
            var viewModel = ViewModel;
            ViewModel = null;
            if (viewModel != null)
            {
                Closed -= OnWindow_Closed;
                viewModel.CloseRequested -= OnViewModel_CloseRequested;
                viewModel.Dispose();
            }
        }

        public SettingsWindowViewModel ViewModel
        {
            get => (SettingsWindowViewModel)DataContext;
            set => DataContext = value;
        }
    }
}
