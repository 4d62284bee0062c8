/*
 * Window announcing a newly installed version. The view model is stored as DataContext and read
 * back from it, and hyperlinks in the XAML are opened by the operating system's default handler
 * for their URI.
 */
using Welnolin;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    /// <summary>
    /// Interaction logic for NewVersionInstalledView.xaml
    /// </summary>
    public partial class NewVersionInstalledView : Window, IWhatsNewView
    {
        public NewVersionInstalledView(IViewModel viewModel)
        {
            InitializeComponent();
            ViewModel = viewModel;
        }

        public IViewModel ViewModel
        {
            get
            {
                return (IViewModel)DataContext;
            }
            set
            {
                DataContext = value;
            }
        }

        /// <summary>
        /// Process.Start with the absolute URI lets the shell choose the handler. A failure is
        /// logged to the "ui" log writer and the event is left unhandled.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
                e.Handled = true;
            }
            catch (Exception ex)
            {
                var log = Platform.Current.GetLogWriter("ui");
                log?.Error("Error when navigating to uri " + e.Uri?.AbsoluteUri, ex);
            }
        }
    }
}
