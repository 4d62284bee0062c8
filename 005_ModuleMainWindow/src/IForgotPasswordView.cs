using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    /// <summary>
    /// The IForgotPasswordUI interface.
    /// </summary>
    public interface IForgotPasswordView
    {
        /// <summary>
        /// Gets or sets the view model the forgot password view binds to.
        /// </summary>
        IViewModel ViewModel { get; set; }
    }
}
