using System.ComponentModel;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.UserDetails
{
    /// <summary>
    /// The IUserDetailsContext's interface
    /// </summary>
    public interface IUserDetailsContext : INotifyPropertyChanged
    {
        /// <summary>
        /// Gets the current user.
        /// </summary>
        /// <value>The current user.</value>
        IUser CurrentUser { get; }

        /// <summary>
        /// Gets the navigation context.
        /// </summary>
        /// <value>The navigation context.</value>
        NavigationViewModel Navigation { get; }
    }
}
