/*
 * Disposable contacts interop: InitializeAsync takes an IContactIntegrationContext, IsInitialized
 * and ProviderStatus report its state, ProviderStateChanged and ContactsLoaded announce changes,
 * Contacts enumerates the contacts, and AddContact adds one asynchronously with a bool result.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui.Infrastructure.Outlook
{
    public interface IOutlookContactsInterop : IDisposable
    {
        event EventHandler<NameLookupProviderStateChangedEventArgs> ProviderStateChanged;
        event EventHandler<NameLookupProviderContactsLoadedEventArgs> ContactsLoaded;

        IEnumerable<IContact>       Contacts { get; }

        Task                        InitializeAsync(IContactIntegrationContext context);

        bool                        IsInitialized { get; }

        NameLookupProviderState     ProviderStatus { get; }

        Task<bool>                  AddContact(IContact contact);
    }
}
