using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    /// <summary>
    /// View model of the navigation bar (NavigationView).
    /// </summary>
    public interface INavigationViewModel : IViewModel
    {
    }
}
