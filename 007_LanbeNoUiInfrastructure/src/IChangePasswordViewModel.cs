/*
 * Binds a password change form: old, new and confirmation text plus Prism commands to submit or
 * cancel.
 */
using Prism.Commands;
using System.ComponentModel;

namespace LanbeNo.Ui.Infrastructure
{
    public interface IChangePasswordViewModel : IViewModel, INotifyPropertyChanged, IEntity
    {
        string OldPassword { get; set; }
        string NewPassword { get; set; }
        string NewPasswordConfirm { get; set; }
        DelegateCommand ChangePasswordCommand { get; }
        DelegateCommand CancelChangePasswordCommand { get; }
    }
}
