using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    /// <summary>
    /// View model of the main content area that switches between login, overview and content regions.
    /// </summary>
    public interface IMainContentViewModel : IViewModel
    {
    }
}
