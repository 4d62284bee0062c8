using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.Groups
{
    /// <summary>
    /// The content area of the group details window, showing the page of the selected category.
    /// </summary>
    public interface IGroupContentViewModel : IViewModel
    {
        GroupBaseViewModel CurrentItem { get; }

        void LoadCategory(GroupCategoryViewModel category);
    }
}
