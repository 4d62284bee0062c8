using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    /// <summary>
    /// The interface for the ActivityButtonEditView
    /// </summary>
    public interface IActivityButtonEditView
    {
        /// <summary>
        /// Gets or sets the view model the activity button edit view binds to.
        /// </summary>
        IViewModel ViewModel { get; set; }
    }
}
