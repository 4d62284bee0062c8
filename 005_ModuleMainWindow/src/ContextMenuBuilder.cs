using System;
using System.Collections.Generic;
using System.Linq;
using Prism.Commands;
using LanbeNo.Ui.Infrastructure;
using ModuleMainWindow.Voicemail;

namespace ModuleMainWindow
{
    /// <summary>
    /// Builds the context menu entries shared by the content items: the web search entry with one
    /// checkable sub entry per search service, and the entries for an item's dynamic fields.
    /// </summary>
    public static class ContextMenuBuilder
    {
        /// <summary>
        /// Gives the context its search entry. With more than one search service each gets a sub
        /// entry that searches with it; the service in use is checked.
        /// </summary>
        public static void CreateSearchContextMenuItem(ISearchMenuContext context, string header)
        {
            var provider = ModuleMainWindowModule.Client.ExternalWebSearchService?.WebserviceProvider;
            var item = new ContextMenuItemViewModel<object>(ContextMenuIconWrapper.Instance[ContextMenuIconWrapper.IconIndex.Search], header, context.SearchCommand, context);

            var services = provider?.Services.ToArray() ?? new IExternalWebService[0];
            if (services.Length > 1)
            {
                foreach (var service in services)
                {
                    var searchItem = new SearchMenuItem { Service = service };
                    searchItem.MenuItem = new ContextMenuItemViewModel<object>(null, service.DisplayName, context.SearchCommand, searchItem, string.Empty, true);
                    item.SubmenuItems.Add(searchItem.MenuItem);
                }
            }

            context.SearchMenuItem = item;
            UpdateSearchMenuItemCheckStates(context, provider?.ActiveService);
        }

        /// <summary>
        /// Checks the search sub entry of the service in use and clears the others.
        /// </summary>
        public static void UpdateSearchMenuItemCheckStates(ISearchMenuContext context, IExternalWebService service)
        {
            var item = context?.SearchMenuItem;
            if (item == null)
                return;

            foreach (var subItem in item.SubmenuItems)
                subItem.IsChecked = service != null && (subItem.CommandParameter as SearchMenuItem)?.Service?.Address == service.Address;
        }

        /// <summary>
        /// Adds an entry with the title that holds one sub entry per dynamic field of the type with
        /// a value ("title - value"); each runs the action with its field. Nothing is added when
        /// no field has a value.
        /// </summary>
        public static void CreateDynamicfieldMenuItem(ICollection<ContextMenuItemViewModel<object>> menuItems, IEnumerable<IDynamicfield> dynamicfields,
            DynamicfieldDataType dataType, ContextMenuIconWrapper.IconIndex iconIndex, string title, Action<object> actionMethod, Func<object, bool> canMethodFunc)
        {
            ContextMenuItemViewModel<object> parent = null;
            foreach (var dynamicfield in dynamicfields ?? Enumerable.Empty<IDynamicfield>())
            {
                if (dynamicfield == null || dynamicfield.DataType != dataType || !dynamicfield.HaveValue)
                    continue;

                if (parent == null)
                {
                    parent = new ContextMenuItemViewModel<object>(ContextMenuIconWrapper.Instance[iconIndex], title);
                    menuItems.Add(parent);
                }

                // Each entry has its own command, so CanExecute is asked with that entry's field.
                var command = new DelegateCommand<object>(actionMethod, canMethodFunc);
                parent.SubmenuItems.Add(new ContextMenuItemViewModel<object>(null, dynamicfield.Title + " - " + dynamicfield.Value, command, dynamicfield));
            }
        }
    }
}
