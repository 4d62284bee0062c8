/*
 * Contact service that is enablable and startable: it creates modifiable contacts, adds contacts
 * asynchronously, exposes the loaded contact list, and filters contacts by text with an optional
 * row limit and phone-number requirement. ContactsLoaded and IsInitialized let callers know when
 * contacts are available.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui.Infrastructure
{
    public interface IContactService : ILanbeNoService, IDisposable, INotifyPropertyChanged, IEnablable, IStartable
    {

        event EventHandler<NameLookupProviderContactsLoadedEventArgs> ContactsLoaded;

        ModifiableContact CreateContact();

        /// <summary>
        /// Add contact to the backend provider
        /// </summary>
        /// <param name="contact">The contact to add</param>
        Task AddContact(IContact contact);

        IList<ILanbeNoContact> Contacts { get; }

        IEnumerable<ILanbeNoContact> FindContacts(string filter, int? maxRows = null, bool requirePhonenumber = false);

        bool IsInitialized { get; }
    }
}
