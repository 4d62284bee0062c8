using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    /// <summary>
    /// The IWhatsNewView interface
    /// </summary>
    public interface IWhatsNewView
    {
        /// <summary>
        /// Gets or sets the view model the what's new view binds to.
        /// </summary>
        IViewModel ViewModel { get; set; }
    }
}
