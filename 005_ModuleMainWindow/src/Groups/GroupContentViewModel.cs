/*
 * Holds the one group content item being shown and switches it when a category is loaded. Setting
 * CurrentItem deactivates the old item, stores and activates the new one, then raises a change
 * notification. LoadCategory rejects a null category and routes its Content through that same
 * setter, so every switch goes through one path.
 */
using System;
using Welnolin;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.Groups {

    public class GroupContentViewModel : BaseViewModel, IGroupContentViewModel {

        #region Private Fields
        private readonly LogWriter _log;
        private GroupBaseViewModel _currentItem;
        #endregion

        #region Ctors

        public GroupContentViewModel()
        {
            _log = Platform.Current.GetLogWriter("Groups")["ContentViewModel"];
            _log.Info("initializing..");
            _log.Info("initialized..");
        }

        #endregion

        #region Public Properties

        public GroupBaseViewModel CurrentItem
        {
            get => _currentItem;
            set
            {
                var oldValue = CurrentItem;
                // The check compares references, so assigning the instance already shown does
                // nothing: no Deactivated or Activated call and no notification.
                if (!ReferenceEquals(_currentItem, value))
                {
                    // The old item is deactivated before the new one is stored and activated, so
                    // two items are never active at once; either side may be null, for example
                    // when clearing.
                    oldValue?.Deactivated();
                    _currentItem = value;
                    value?.Activated();
                    OnPropertyChanged(nameof(CurrentItem));
                }
            }
        }

        #endregion

        #region Public Methods


        public void LoadCategory(GroupCategoryViewModel category)
        {
            if (category == null) throw new ArgumentNullException(nameof(category));
            CurrentItem = category.Content;
        }

        #endregion
        
    }

}
