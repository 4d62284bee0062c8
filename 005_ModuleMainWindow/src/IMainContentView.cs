using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    /// <summary>
    /// An interface for the main content view.
    /// </summary>
    public interface IMainContentView
    {
        /// <summary>
        /// Gets or sets the main content view model this view binds to.
        /// </summary>
        IMainContentViewModel ViewModel { get; set; }
    }
}
