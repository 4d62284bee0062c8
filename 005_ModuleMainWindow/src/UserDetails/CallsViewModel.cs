using System;
using System.Collections.ObjectModel;
using ModuleMainWindow.CommonViews;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.UserDetails
{
    public class CallsViewModel : DetailsContentBaseViewModel
    {
        #region Fields

        #endregion

        #region Simple methods

        /// <summary>
        /// Throws when there is no context or no current user, so Context must only be set once a
        /// user is available. Each load replaces the items with one placeholder item.
        /// </summary>
        protected override void OnLoad()
        {
            var user = this.Context?.CurrentUser;

            if (user is null)
                throw new InvalidOperationException("No user to load");

            Items.Clear();
            Items.Add(new MissingContentItemViewModel("The current user does not have any active calls.."));

        }

        protected override void OnUnload()
        {

        }

        #endregion

        #region Properties
        public ObservableCollection<IViewModel> Items { get; } = new ObservableCollection<IViewModel>();

        #endregion

        #region ctor
        #endregion
    }
}
