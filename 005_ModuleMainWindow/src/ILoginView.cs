using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    /// <summary>
    /// The interface for the LoginView
    /// </summary>
    public interface ILoginView
    {
        /// <summary>
        /// Gets or sets the view model the login view binds to.
        /// </summary>
        IViewModel ViewModel { get; set; }
    }
}
