/*
 * Base for the user-detail content panes. Assigning a non-null Context makes the subclass fill its
 * content in OnLoad, and assigning null makes it clear its content in OnUnload.
 */
using ModuleMainWindow.CommonViews;
using System.ComponentModel;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.UserDetails
{
    public abstract class DetailsContentBaseViewModel : BaseViewModel
    {
        #region Fields
        private IUserDetailsContext/*?*/ _context;

        #endregion

        #region Simple methods

        protected abstract void OnLoad();
        protected abstract void OnUnload();

        #endregion

        #region Properties
        internal IUserDetailsContext/*?*/ Context
        {
            get => this._context;
            set
            {
                // OnUnload runs while the old context is still stored, and OnLoad runs after the
                // new one is stored so it can read Context. Switching from one non-null context to
                // another calls OnLoad only.
                if (this._context != value)
                {
                    if (value is null)
                    {
                        this.OnUnload();
                    }

                    this._context = value;

                    if (value != null)
                    {
                        this.OnLoad();
                    }

                    this.OnPropertyChanged(nameof(Context));
                }
            }
        }

        internal CategoryViewModel/*?*/ Category { get; set; }
        #endregion

        #region ctor

        protected DetailsContentBaseViewModel()
        {

        }
        #endregion
    }
}
