/*
 * View model entity with change notification and an IsRemoved flag.
 */
using System.ComponentModel;

namespace LanbeNo.Ui.Infrastructure
{
    public interface IViewModel : INotifyPropertyChanged, IEntity
    {
        bool IsRemoved { get; }
    }
}
