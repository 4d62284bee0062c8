using Prism.Commands;

namespace ModuleMainWindow
{
    /// <summary>
    /// Interface to support a search feature with customization
    /// </summary>
    public interface ISearchMenuContext
    {
        /// <summary>
        /// Gets or sets the parameter used for searching.
        /// </summary>
        /// <value>The search parameter.</value>
        string SearchParameter { get; set; }

        /// <summary>
        /// Gets a value indicating whether this instance is searching enabled.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is searching enabled; otherwise, <c>false</c>.
        /// </value>
        bool IsSearchEnabled { get; }

        /// <summary>
        /// Gets the search command.
        /// </summary>
        /// <value>The search command.</value>
        DelegateCommand<object> SearchCommand { get; }

        /// <summary>
        /// Gets or sets the search menu item.
        /// </summary>
        ContextMenuItemViewModel<object> SearchMenuItem { get; set; }
    }


}
