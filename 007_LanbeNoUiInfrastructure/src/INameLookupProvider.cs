/*
 * Declares a name lookup provider identified by a Guid and a name. It is set up with Initialize
 * and reports state changes and finished contact loads through events. It answers each search
 * filter asynchronously with one ILanbeNoNameResolutionItem.
 */
using System;
using System.Threading.Tasks;
using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui.Infrastructure
{
    public interface INameLookupProvider
    {
        event EventHandler<NameLookupProviderStateChangedEventArgs> ProviderStateChanged;

        event EventHandler<NameLookupProviderContactsLoadedEventArgs> ContactsLoaded;

        bool ContactsLoadCompleted { get; }

        Guid ProviderId { get; }

        string Name { get; }

        /// <summary>
        /// Initializes the name lookup provider
        /// </summary>
        void Initialize();

        Task<ILanbeNoNameResolutionItem> SearchAsync(ILanbeNoSearchFilter searchData);
    }
}
