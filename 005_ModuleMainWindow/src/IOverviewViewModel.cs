using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    /// <summary>
    /// View model of the overview panel (OverviewView).
    /// </summary>
    public interface IOverviewViewModel : IViewModel
    {
    }
}
