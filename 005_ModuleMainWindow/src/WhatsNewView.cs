/*
 * Window that shows the what's-new document. The constructor stores the view model as DataContext
 * and feeds its document stream into the webBrowser control. It skips a null stream and logs any
 * loading exception to the "ui" log writer instead of throwing. Hyperlinks are opened by the
 * operating system's default handler.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Welnolin;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    /// <summary>
    /// Interaction logic for WhatsNewView.xaml
    /// </summary>
    public partial class WhatsNewView : Window, IWhatsNewView
    {
        public WhatsNewView(IWhatsNewViewModel viewModel)
        {
            InitializeComponent();

            ViewModel = viewModel;

            // Loading runs after InitializeComponent, because webBrowser exists only once the XAML
            // has been loaded.
            try
            {
                var stream = viewModel.GetWhatsNewDocumentStream();
                if (stream != null)
                {
                    webBrowser.NavigateToStream(stream);
                }
            }
            catch (Exception ex)
            {
                var log = Platform.Current.GetLogWriter("ui");
                log?.Error("Error when loading page from stream", ex);
            }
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

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // The shell picks the handler for the absolute URI. Failures are logged and the
                // event stays unhandled.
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
