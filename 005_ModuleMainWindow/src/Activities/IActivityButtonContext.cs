using System.ComponentModel;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.Activities
{
    /// <summary>
    /// The interface for the IActivityButtonContext
    /// </summary>
    internal interface IActivityButtonContext : INotifyPropertyChanged
    {
        /// <summary>
        /// Gets the client service this activity button works against.
        /// </summary>
        IClientService ClientService { get; }
    }
}
