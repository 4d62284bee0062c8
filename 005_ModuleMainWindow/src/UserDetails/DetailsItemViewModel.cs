/*
 * Abstract base for detail item view models that adds nothing to BaseViewModel.
 */
using ModuleMainWindow.CommonViews;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;

namespace ModuleMainWindow.UserDetails
{
    public abstract class DetailsItemViewModel: BaseViewModel
    {
        protected DetailsItemViewModel() : base()
        {

        }

    }
}
