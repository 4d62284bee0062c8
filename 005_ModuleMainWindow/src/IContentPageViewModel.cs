/*
 * Describes a content page view model that notifies property changes, receives activation and
 * deactivation calls, and can select its first item directly or by command.
 */
using Prism.Commands;
using System.ComponentModel;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    public interface IContentPageViewModel : IViewModel, INotifyPropertyChanged, IEntity
    {
        void Activated();
        void Deactivated();
        void SelectFirstItem();
        DelegateCommand<object> SelectFirstItemCommand { get; }
    }
}
