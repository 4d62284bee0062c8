using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    /// <summary>
    /// The interface for the IUploadLogView
    /// </summary>
    public interface IUploadLogView
    {
        /// <summary>
        /// Gets or sets the view model the upload log view binds to.
        /// </summary>
        IViewModel ViewModel { get; set; }
    }
}
