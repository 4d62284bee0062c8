using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    /// <summary>
    /// The interface for the UiButtonView
    /// </summary>
    public interface IUiButtonView
    {
        /// <summary>
        /// Gets or sets the view model the button view binds to.
        /// </summary>
        IViewModel ViewModel { get; set; }
    }
}
