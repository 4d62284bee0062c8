using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    /// <summary>
    /// Interface related to the navigationview
    /// </summary>
    public interface INavigationView
    {
        /// <summary>
        /// Gets or sets the navigation view model this view binds to.
        /// </summary>
        INavigationViewModel ViewModel { get; set; }
    }
}
