using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    /// <summary>
    /// An interface for the HeaderView
    /// </summary>
    public interface IHeaderView
    {
        /// <summary>
        /// Gets or sets the header view model this view binds to.
        /// </summary>
        IHeaderViewModel ViewModel { get; set; }
    }
}
