using System;
using System.Windows;
using Prism.Commands;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.CommonViews
{
    /// <summary>
    /// A confirmation with a message and two buttons; the commands get this view model and close
    /// the dialog through View.
    /// </summary>
    public class WarningDialogViewModel : BaseViewModel
    {
        private string _message;
        private string _activateTitle;
        private string _cancelTitle;

        /// <summary>
        /// Raised once, when the dialog is closed and its view model disposed.
        /// </summary>
        public event EventHandler Closing;

        public string Message
        {
            get => _message;
            set => Set(ref _message, value);
        }

        public string ActivateTitle
        {
            get => _activateTitle;
            set => Set(ref _activateTitle, value);
        }

        public string CancelTitle
        {
            get => _cancelTitle;
            set => Set(ref _cancelTitle, value);
        }

        public DelegateCommand<WarningDialogViewModel> ActivateCommand { get; set; }

        public DelegateCommand<WarningDialogViewModel> CancelCommand { get; set; }

        /// <summary>
        /// The dialog window showing this view model; set by the window itself.
        /// </summary>
        public Window View { get; set; }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                var closing = Closing;
                Closing = null;
                View = null;
                closing?.Invoke(this, EventArgs.Empty);
            }
            base.Dispose(disposing);
        }
    }
}
