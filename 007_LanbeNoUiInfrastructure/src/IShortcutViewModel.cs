/*
 * A shortcut view model whose command takes a shortcut view model as its parameter.
 */
using System.ComponentModel;

using Prism.Commands;

namespace LanbeNo.Ui.Infrastructure
{
    public interface IShortcutViewModel : IViewModel, INotifyPropertyChanged, IEntity
    {
        DelegateCommand<IShortcutViewModel> Command { get; }
    }
}
