using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    /// <summary>
    /// View model of the feedback page that uploads the logs.
    /// </summary>
    public interface IUploadLogViewModel : IViewModel
    {
    }
}
