using System;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Properties;

namespace ModuleMainWindow
{
    /// <summary>
    /// View model of the feedback window: the feedback form, under a title that names the
    /// version the report is about.
    /// </summary>
    public class FeedbackWindowViewModel : BaseViewModel
    {
        public FeedbackWindowViewModel(IClientService clientService)
        {
            if (clientService == null)
                throw new ArgumentNullException(nameof(clientService));

            WindowTitle = $"{Resources.ReportErrorContextMenu} {clientService.ApplicationVersion}";
            Feedback = new FeedbackViewModel();
        }

        public string WindowTitle { get; }

        public FeedbackViewModel Feedback { get; }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Feedback.Dispose();

            base.Dispose(disposing);
        }
    }
}
