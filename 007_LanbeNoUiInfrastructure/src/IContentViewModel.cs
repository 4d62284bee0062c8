/*
 * Content area view model that can show the search page.
 */
using System.ComponentModel;

namespace LanbeNo.Ui.Infrastructure
{
    public interface IContentViewModel : IViewModel, INotifyPropertyChanged, IEntity
    {
        void ShowSearchPage();
    }
}
