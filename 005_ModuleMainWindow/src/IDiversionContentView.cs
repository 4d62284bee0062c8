using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    /// <summary>
    /// The interface for the DiversionContentView.
    /// </summary>
    public interface IDiversionContentView
    {
        /// <summary>
        /// Gets or sets the Diversion context ViewModel.
        /// </summary>
        IDiversionContentViewModel ViewModel { get; set; }
    }
}
