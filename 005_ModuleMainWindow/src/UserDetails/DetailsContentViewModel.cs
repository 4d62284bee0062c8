/*
 * Holds the content view model shown in the user details area and replaces it when a category is
 * chosen.
 */
using ModuleMainWindow.CommonViews;
using System;
using Welnolin;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;

namespace ModuleMainWindow.UserDetails
{
    public class DetailsContentViewModel : BaseViewModel, IUserDetailsContentViewModel
    {
        private readonly Welnolin.LogWriter/*!*/ _log;


        #region Fields
        private DetailsContentBaseViewModel _currentItem;

        #endregion

        #region ctor

        public DetailsContentViewModel()
        {
            _log = Welnolin.Platform.Current.GetLogWriter("User")["ContentViewModel"];

            _log.Info("initializing..");

            _log.Info("initialized..");
        }
        #endregion

        public DetailsContentBaseViewModel CurrentItem
        {
            get => this._currentItem;
            set
            {
                if (this._currentItem != value)
                {
                    this._currentItem = value;
                    this.OnPropertyChanged(nameof(CurrentItem));
                }
            }
        }


        
        public void LoadCategory(CategoryViewModel category)
        {
            if (category is null)
                throw new ArgumentNullException(nameof(category));

            // If the category's Payload is not a DetailsContentBaseViewModel, including when it is
            // null, CurrentItem becomes null and the content is cleared. The setter raises a
            // notification only when the reference actually changes.
            this.CurrentItem = category.Payload as DetailsContentBaseViewModel;
        }
    }
}
