using System.ComponentModel;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.Groups
{
    /// <summary>
    /// An interface for the IGroupDetailsContext
    /// </summary>
    public interface IGroupDetailsContext : INotifyPropertyChanged
    {
        /// <summary>
        /// Gets the Group
        /// </summary>
        IGroup Group { get; }

        /// <summary>
        /// Gets the NavigationContext
        /// </summary>
        INavigationContext NavigationContext { get; }

        /// <summary>
        /// Gets a flag showing if the Queue is open
        /// </summary>
        bool IsQueueOpen { get; }
    }
}
