using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    /// <summary>
    /// View model of the planned calls page.
    /// </summary>
    public interface IPlannedCallsContentViewModel : IViewModel
    {
    }
}
