using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    /// <summary>
    /// Interface related to theoverview view
    /// </summary>
    public interface IOverviewView
    {
        /// <summary>
        /// Gets or sets the overview view model this view binds to.
        /// </summary>
        IOverviewViewModel ViewModel { get; set; }
    }
}
