/*
 * Disposable name-lookup provider that exposes a list of contacts, adds contacts asynchronously
 * with a bool result, and reports its NameLookupProviderState.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LanbeNo.Ui.Infrastructure.Contacts
{
    public interface IContactsProvider : INameLookupProvider, IDisposable
    {
        List<IContact>              Contacts { get; }

        Task<bool>                  AddContact(IContact contact);

        NameLookupProviderState     ProviderStatus { get; }
    }
}
