using System;
using System.Collections.Generic;
using System.Linq;
using Welnolin;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Infrastructure.Properties;
using static ModuleMainWindow.ModuleMainWindowModule;

namespace ModuleMainWindow
{
    /// <summary>
    /// The current user's groups, by name; reloaded whenever the group service has loaded them.
    /// </summary>
    public class GroupContentPageViewModel : ContentPageBaseViewModel<ContentItemGroupViewModel>
    {
        public GroupContentPageViewModel(LogWriter log)
            : base(log)
        {
            NoContentViewModel.Title = Resources.NoRegisteredGroups;
            Client.CurrentUserInstanceChanged += Client_CurrentUserInstanceChanged;
        }

        /// <summary>
        /// The GroupsLoaded subscription moves from the old user instance to the new one, so only
        /// the current user's loads trigger a reload.
        /// </summary>
        private void Client_CurrentUserInstanceChanged(object sender, UserInstanceChangedEventArgs e)
        {
            if (e.OldInstance != null)
                e.OldInstance.GroupService.GroupsLoaded -= OnGroupsLoaded;

            if (e.NewInstance != null)
                e.NewInstance.GroupService.GroupsLoaded += OnGroupsLoaded;
        }

        private void OnGroupsLoaded(object sender, EventArgs e)
        {
            var groupService = Client.CurrentUser?.GroupService;
            if (groupService == null)
                return;

            // The groups are copied on the raising thread, so DoLoad on the UI thread works on a
            // fixed snapshot.
            var items = new List<IGroup>(groupService.Groups);
            LanbeNoObject.RunOnUiThread(DoLoad, items);
        }

        /// <summary>
        /// Keeps the rows of groups still there, adds new ones in name order and drops the rest.
        /// </summary>
        private void DoLoad(List<IGroup> groups)
        {
            var ids = new HashSet<string>(groups.Select(g => g.ObjectId));
            RemoveAllExcept(ids);

            foreach (var group in groups.OrderBy(g => g.DisplayName, StringComparer.CurrentCultureIgnoreCase))
            {
                // A row already shown for this ObjectId is kept as it is, so a renamed group keeps
                // its existing row and position.
                if (Content.Any(vm => vm.ObjectId == group.ObjectId))
                    continue;

                InsertByTitle(new ContentItemGroupViewModel(p_log, group) { NavigationContext = NavigationContext });
            }
        }
    }
}
