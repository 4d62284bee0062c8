using System;
using System.Collections.Generic;
using System.Linq;
using Welnolin;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using static ModuleMainWindow.ModuleMainWindowModule;

namespace ModuleMainWindow
{
    /// <summary>
    /// The favourites page: the buddies by name, kept in step with the buddy service as buddies
    /// are loaded, added and removed.
    /// </summary>
    public class BuddyContentPageViewModel : ContentPageBaseViewModel<ContentItemUserViewModel>
    {
        public BuddyContentPageViewModel(LogWriter log)
            : base(log)
        {
            var service = Client.BuddyService;
            service.BuddiesLoaded += OnBuddiesLoaded;
            service.BuddyAdded += OnBuddyAdded;
            service.BuddyRemoved += OnBuddyRemoved;
        }

        private void OnBuddiesLoaded(object sender, BuddiesLoadedEventArgs e)
        {
            RunOnUiThread(DoLoad, new List<IBuddy>(e.LoadedBuddies ?? Enumerable.Empty<IBuddy>()));
        }

        private void OnBuddyAdded(object sender, BuddyAddedEventArgs e)
        {
            RunOnUiThread(Add, e.Buddy);
        }

        private void OnBuddyRemoved(object sender, BuddyRemovedEventArgs e)
        {
            RunOnUiThread(Remove, e.Buddy);
        }

        /// <summary>
        /// Keeps the rows of buddies still there, adds the new ones and drops the rest.
        /// </summary>
        private void DoLoad(List<IBuddy> buddies)
        {
            var ids = new HashSet<string>(buddies.Where(b => b?.User != null).Select(b => b.User.ObjectId));
            RemoveAllExcept(ids);

            foreach (var buddy in buddies)
                Add(buddy);
        }

        /// <summary>
        /// Inserts the buddy's row in title order, unless it is shown already.
        /// </summary>
        private void Add(IBuddy buddy)
        {
            if (buddy?.User == null || Content.Any(vm => vm.ObjectId == buddy.User.ObjectId))
                return;

            InsertByTitle(new ContentItemUserViewModel(buddy));
        }

        private void Remove(IBuddy buddy)
        {
            var viewModel = Content.FirstOrDefault(vm => vm.ObjectId == buddy?.User?.ObjectId);
            if (viewModel == null)
                return;

            Content.Remove(viewModel);
            viewModel.Dispose();
        }
    }
}
