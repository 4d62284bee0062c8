/*
 * Empty view model for IMenuViewModel; it adds nothing beyond BaseViewModel.
 */
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    public class MenuViewModel : BaseViewModel, IMenuViewModel
    {
        public MenuViewModel()
        {
        }
    }
}
