using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    /// <summary>
    /// The interface for the ChangePasswordView
    /// </summary>
    public interface IChangePasswordView
    {
        /// <summary>
        /// Gets or sets the view model the change password view binds to.
        /// </summary>
        IViewModel ViewModel { get; set; }
    }
}
