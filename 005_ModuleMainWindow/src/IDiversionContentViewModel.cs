using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    /// <summary>
    /// View model of the diversions page (DiversionContentView).
    /// </summary>
    public interface IDiversionContentViewModel : IViewModel
    {
    }
}
