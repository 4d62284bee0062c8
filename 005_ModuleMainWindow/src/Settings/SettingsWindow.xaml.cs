using System;
using System.IO;
using System.Windows;
using LanbeNo.Ui.Infrastructure.Exceptions;
using Microsoft.Win32;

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

        /// <summary>
        /// The whisper row's import: the sound file picked in the dialog is imported, and a file
        /// that can't be played is told to the user.
        /// </summary>
        private void OnImportWhisper_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = "WAV|*.wav" };
            if (dialog.ShowDialog(this) != true)
                return;
            try
            {
                ((SettingsItemWhisperViewModel)((FrameworkElement)sender).DataContext).ImportFile(new FileInfo(dialog.FileName));
            }
            catch (UnsupportedMediaException)
            {
                MessageBox.Show(this, ModuleMainWindow.Properties.Resources.WhisperImportUnsupported, Title);
            }
        }

        public SettingsWindowViewModel ViewModel
        {
            get => (SettingsWindowViewModel)DataContext;
            set => DataContext = value;
        }
    }
}
