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
    /// The contacts page: the contact service's contacts by title, reloaded whenever a contact
    /// provider has loaded its contacts.
    /// </summary>
    public class ContactsContentPageViewModel : ContentPageBaseViewModel<ContentItemContactViewModel>
    {
        public ContactsContentPageViewModel(LogWriter log)
            : base(log)
        {
            var service = Client.ContactService;
            if (service != null)
                service.ContactsLoaded += OnContactsLoaded;
        }

        private void OnContactsLoaded(object sender, NameLookupProviderContactsLoadedEventArgs e)
        {
            var contacts = Client.ContactService?.Contacts;
            if (contacts == null)
                return;

            RunOnUiThread(DoLoad, new List<ILanbeNoContact>(contacts));
        }

        /// <summary>
        /// Keeps the rows of contacts still there, adds the new ones in title order and drops the
        /// rest.
        /// </summary>
        private void DoLoad(List<ILanbeNoContact> contacts)
        {
            var ids = new HashSet<string>(contacts.Select(c => c.ObjectId));
            RemoveAllExcept(ids);

            foreach (var contact in contacts)
            {
                if (contact.ObjectId == null || Content.Any(vm => vm.ObjectId == contact.ObjectId))
                    continue;

                InsertByTitle(new ContentItemContactViewModel(contact, "Y"));
            }
        }
    }
}
