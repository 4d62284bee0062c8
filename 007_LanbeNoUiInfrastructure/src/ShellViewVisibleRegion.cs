/*
 * The shell view region that is currently visible.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public enum ShellViewVisibleRegion
    {
        LoginView,
        MainView,
        OverviewView,
        ForgottenPasswordView,
        ChangePasswordView
    }
}
