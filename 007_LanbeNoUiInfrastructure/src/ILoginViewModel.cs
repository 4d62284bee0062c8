using System.ComponentModel;
using Prism.Commands;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Interface definition for ViewModels that is used for login.
    /// </summary>
    /// <seealso cref="System.ComponentModel.INotifyPropertyChanged" />
    /// <seealso cref="LanbeNo.Ui.Infrastructure.IEntity" />
    public interface ILoginViewModel : IViewModel, INotifyPropertyChanged, IEntity
    {
        /// <summary>
        /// Lets the login view retry the client upgrade when NeedsUpgrade blocked the login.
        /// </summary>
        DelegateCommand RetryUpgradeCommand { get; }
    }
}
