using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    /// <summary>
    /// View model of the main menu.
    /// </summary>
    public interface IMenuViewModel : IViewModel
    {
    }
}
