using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    /// <summary>
    /// View model of the forgot-password page.
    /// </summary>
    public interface IForgotPasswordViewModel : IViewModel
    {
    }
}
