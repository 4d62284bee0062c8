/*
 * Base for the group detail pages: assigning GroupContext loads or unloads a page through the
 * abstract OnLoad and OnUnload.
 */
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.Groups
{
    public abstract class GroupBaseViewModel : BaseViewModel
    {
        private IGroupDetailsContext _context;

        protected abstract void OnLoad();

        protected abstract void OnUnload();

        internal GroupCategoryViewModel Category { get; set; }

        internal IGroupDetailsContext GroupContext
        {
            get => _context;
            set
            {
                // Replacing one context with another calls only OnLoad; the change event is raised
                // even when the reference is unchanged.
                if (!ReferenceEquals(_context, value))
                {
                    if (value == null)
                    {
                        OnUnload();
                    }

                    _context = value;

                    if (value != null)
                    {
                        OnLoad();
                    }
                }

                OnPropertyChanged(nameof(GroupContext));
            }
        }
    }
}
