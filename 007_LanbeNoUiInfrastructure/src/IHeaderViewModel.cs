/*
 * Header view model that controls the search filter's focus, with variants that also clear its
 * text.
 */
using System.ComponentModel;

namespace LanbeNo.Ui.Infrastructure
{
    public interface IHeaderViewModel : IViewModel, INotifyPropertyChanged, IEntity
    {
        void FocusSearchFilter();
        void FocusAndClearSearchFilter();
        void UnfocusAndClearSearchFilter();
    }
}
