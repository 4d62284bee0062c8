using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    /// <summary>
    /// The interface for the UserChoiceButtonView
    /// </summary>
    public interface IUserChoiceButtonView
    {
        /// <summary>
        /// Gets or sets the view model the user choice button binds to.
        /// </summary>
        IViewModel ViewModel { get; set; }
    }
}
