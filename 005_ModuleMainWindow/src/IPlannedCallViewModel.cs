using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    /// <summary>
    /// View model of one planned call.
    /// </summary>
    public interface IPlannedCallViewModel : IViewModel
    {
    }
}
