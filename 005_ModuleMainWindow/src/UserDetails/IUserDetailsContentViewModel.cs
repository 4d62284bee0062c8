using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.UserDetails
{
    /// <summary>
    /// The content area of the details window, showing the page of the selected category.
    /// </summary>
    public interface IUserDetailsContentViewModel : IViewModel
    {
        DetailsContentBaseViewModel CurrentItem { get; }

        void LoadCategory(CategoryViewModel category);
    }
}
