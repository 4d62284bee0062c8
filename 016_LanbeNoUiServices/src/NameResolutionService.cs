/*
 * Resolves phone numbers to names by keeping one topic per number string. Each topic collects
 * subscriber callbacks and receives the outcome of a single search. Subscribe creates the topic
 * under a lock and, only for a new topic, posts a Search to a single-threaded synchronization
 * context. Search tries the flexi provider's data object lookup first, then queries every
 * registered provider at once and keeps the highest-priority non-null answer, handing it to the
 * topic, which notifies subscribers. When a provider reports its state changed or its contacts
 * loaded, every topic that ended NotFound is searched again. ResolvePhonenumber wraps a one-shot
 * subscription in a blocking wait of up to one second.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Welnolin;
using Welnolin.Threading;
using Welnolin.LanbeNo.DataObjects;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Contacts;
using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui.Services
{
    /// <summary>
    /// Performs phone number resolvings to names, using one or more name lookup providers to perform the phone number lookup.
    /// </summary>
    public sealed class NameResolutionService : INameResolutionService, IDisposable
    {
        #region Delegates

        /// <summary>
        /// Carries everything one Search needs: the number, an optional data object reference, the
        /// topic that receives the result and the exact-match flag. It is the state object posted
        /// to the sync context and is handed unchanged to every provider's SearchAsync.
        /// </summary>
        [DebuggerStepThrough]
        private class LanbeNoSearchFilter : ILanbeNoSearchFilter
        {
            #region  Construction
            public LanbeNoSearchFilter(DataObjectReference dataObjRef, string phonenumber, INameResolutionTopic topic, bool requireExactMatch)
            {
                DataObjectReference = dataObjRef;
                Phonenumber = phonenumber;
                Topic = topic;
                RequireExactMatch = requireExactMatch;
            }
            #endregion

            #region Properties
            public DataObjectReference DataObjectReference { get; }
            public string Phonenumber { get; }
            public INameResolutionTopic Topic { get; }
            public bool RequireExactMatch { get; }
            #endregion

            #region Public methods

            public override string ToString()
            {
                // Used for logging; the topic is left out of the text.
                return $"ObjRef={DataObjectReference} : PhoneNumber={Phonenumber} : Exact={RequireExactMatch}";
            }
            #endregion
        }
        #endregion

        #region Fields
        /// <summary>
        /// Every Search call is posted here so searches start one at a time in posting order.
        /// Search continues after ConfigureAwait(false) awaits, so later parts of different
        /// searches can overlap on other threads.
        /// </summary>
        private readonly SynchronizationContext _syncContext;
        /// <summary>
        /// Keyed by ProviderId, so Add throws on a duplicate id. It is filled in the constructor
        /// and emptied by UnloadProviders.
        /// </summary>
        private readonly Dictionary<Guid, INameLookupProvider> _providers;
        /// <summary>
        /// Keyed by the exact phone number string, so two spellings of one number become two topics
        /// with two searches. Every access locks this dictionary itself.
        /// </summary>
        private readonly Dictionary<string, NameResolutionTopic> _topics;
        /// <summary>
        /// Kept apart from the dictionary because only this provider resolves a DataObjectReference
        /// and its Context must follow ClientService.Context.
        /// </summary>
        private readonly FlexiContactLookupProvider _flexiProvider;
        private readonly LogWriter _log;
        private readonly ClientService _clientService;
        private bool _disposed;
        private IUserDataService _userDataService;
        #endregion

        #region Construction
        public NameResolutionService()
        {
            // A missing user data service makes construction throw InvalidOperationException, so
            // the service never exists without one.
            _clientService = ClientService.ClientContext;
            var outlookProvider = _clientService.OutlookContactsProvider;

            _userDataService = _clientService.UserDataService ?? throw new InvalidOperationException("clientservice does not return a userdata service");
            _log = Platform.Current.GetLogWriter("NameResolution");
            _providers = new Dictionary<Guid, INameLookupProvider>();
            _topics = new Dictionary<string, NameResolutionTopic>();
            _syncContext = Platform.Current.CreateSynchronizationContext(Welnolin.Threading.SynchronizationContextKind.SingleThreaded, "NameResolution");

            _log.Info("initializing");

            // Flexi is registered before anything that can fail, so the service has at least this
            // provider even if Outlook loading throws.
            _flexiProvider = new FlexiContactLookupProvider(_userDataService, _clientService.Context);
            _providers.Add(_flexiProvider.ProviderId, _flexiProvider);

            // The setting defaults to true. A failing setting read, a cast of a provider that does
            // not implement INameLookupProvider, or a duplicate id all land in the catch, and
            // construction continues without Outlook.
            try
            {
                var outlookEnabled = LanbeNoSettings.GetSetting("Outlook", "Enabled", true);
                if (outlookEnabled)
                {
                    _providers.Add(((INameLookupProvider)outlookProvider).ProviderId, (INameLookupProvider)outlookProvider);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Exception trying to load outlook contacts provider", ex);
            }

            // Subscribed so that a later Context change reaches the flexi provider.
            _clientService.PropertyChanged += ClientService_PropertyChanged;
            // Fire-and-forget, so the constructor returns before any provider is initialized.
            // Numbers subscribed before then may end NotFound and are searched again once a
            // provider raises its events.
            InitializeProvidersAsync().Forget();

            _log.Info("Initialized ..");
        }

        #endregion

        #region Methods

        #region Eventhandlers
        /// <summary>
        /// Only a Context change matters; every other property name is logged and ignored.
        /// </summary>
        private void ClientService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_log.IsVerboseEnabled)
            {
                _log.Verbose($"ClientService_PropertyChanged: {e.PropertyName}");
            }

            if (e.PropertyName == nameof(ClientService.Context))
            {
                _flexiProvider.Context = _clientService.Context;
            }
        }

        /// <summary>
        /// The async void wrappers exist only to match the event delegate types; the work is done
        /// in the Task-returning methods.
        /// </summary>
        private async void OnProvider_Initialized(object sender, NameLookupProviderStateChangedEventArgs e)
        {
            await OnProvider_InitializedAsync(sender, e).ConfigureAwait(true);
        }

        private async Task OnProvider_InitializedAsync(object sender, NameLookupProviderStateChangedEventArgs e)
        {
            var provider = (INameLookupProvider)sender;
            _log.Info($"OnProvider_Initialized() with {(e.Success ? "Success" : "Failure")} for '{provider.Name}' '{provider.ProviderId}'");

            // Re-evaluation runs on success and on failure alike, so a failed provider still gets
            // NotFound numbers searched again with the providers that remain.
            await ReEvaluateSubscribedUserInfo().SuppressContextFlow();
        }

        private async void OnProvider_ContactsLoaded(object sender, NameLookupProviderContactsLoadedEventArgs e)
        {
            await OnProvider_ContactsLoadedAsync(sender, e).ConfigureAwait(true);
        }

        private async Task OnProvider_ContactsLoadedAsync(object sender, NameLookupProviderContactsLoadedEventArgs e)
        {

            var provider = (INameLookupProvider)sender;
            if (_log.IsVerboseEnabled)
            {
                _log.Verbose(string.Format("ContactsLoaded for {0} with {1} contacts", provider.Name, e.NumberOfContactsLoaded));
            }

            //restart data changes for subscribers 
            await ReEvaluateSubscribedUserInfo().SuppressContextFlow();
        }
        #endregion

        #region Utilities
        /// <summary>
        /// Unsubscribes from all subscriptions and clears all cached data.
        /// </summary>
        public void ClearSubscriptions()
        {
            // Topics are copied and the map emptied under the lock, then disposed outside it.
            // Disposing a topic cancels each of its subscriptions, and that work does not hold
            // _topics. Because the try wraps the whole loop, an exception from one topic ends
            // disposal of the topics after it.
            Dictionary<string, NameResolutionTopic> subs = null;

            lock (_topics)
            {
                subs = new Dictionary<string, NameResolutionTopic>(_topics);
                _topics.Clear();
            }

            try
            {
                // Unsubscribe from all subscriptions
                foreach (var kvp in subs)
                    kvp.Value?.Dispose();
            }
            catch (Exception ex)
            {
                _log.Error("Failed to unsubscribeAll", ex);
            }

        }

        private Task InitializeProvidersAsync()
        {
            if (_log.IsDebugEnabled)
                _log.Debug("Initialize providers async");
            // Runs provider initialization on the thread pool so the caller is not blocked by a
            // provider's Initialize.
            return Task.Run(() => InitializeProviders());
        }

        private bool InitializeProviders()
        {
            if (_log.IsDebugEnabled)
                _log.Debug("Actually initializing providers");
            try
            {
                // nb. Dont loop providers while performing invokes .....
                foreach (var provider in _providers.Values.ToArray())
                {
                    provider.ProviderStateChanged += OnProvider_Initialized;
                    provider.ContactsLoaded += OnProvider_ContactsLoaded;

                    provider.Initialize();
                }

                return true;
            }
            catch (InvalidOperationException ex)
            {
                _log?.Error("Error while initializing name service providers", ex);
                return false;
            }
        }
        #endregion

        /// <summary>
        /// Resolves a phone number to a name, waiting at most one second for a result.
        /// </summary>
        public Task<ILanbeNoNameResolutionItem> ResolvePhonenumber(string phonenumber, bool requireExactPhoneNumberMatch = true)
        {
            // Blocks a pool thread for up to 1000 ms. The callback stores the result, cancels its
            // subscription and signals; the ManualResetEvent also makes the stored value visible
            // to the waiting thread. A NotFound notification gives a null Result, so the caller
            // gets null immediately. A blank number makes Subscribe return without registering
            // anything, so the wait times out after one second and null is returned. When the
            // topic already has a cached result, the callback runs during Subscribe's own work,
            // well before the timeout.
            return Task.Run(() =>
            {
                ILanbeNoNameResolutionItem result = null;

                var resetEvent = new ManualResetEvent(false);
                Subscribe(phonenumber, (INameResolutionSubscription subscription, IResolveNameResultEventArgs e) =>
               {
                   if(_log.IsVerboseEnabled)
                   {
                       _log.Verbose($"ResolvePhoneNumber: '{phonenumber}' resolved as '{e?.Result}'");
                   }

                   result = e?.Result;
                   subscription.Cancel();
                   resetEvent.Set();
                   return;
               }, requireExactPhoneNumberMatch);

                if (!resetEvent.WaitOne(TimeSpan.FromMilliseconds(1000)))
                {
                    if (_log.IsVerboseEnabled)
                    {
                        _log.Verbose($"Timeout while waiting for ResolvePhonenumber to get result for {phonenumber}");
                    }
                }

                return result;
            });
        }

        public void Subscribe(string phoneNumber, NameResolvedDelegate dataChangedCallback, bool requireExactPhoneNumberMatch = true)
        {
            Subscribe(phoneNumber, null, dataChangedCallback, requireExactPhoneNumberMatch);
        }

        /// <summary>
        /// Returns at once; topic lookup and subscription happen on a pool thread. For an existing
        /// topic the reference and exact-match flag of this call are not used, because only the
        /// call that creates the topic posts a search. Later subscribers share that search and
        /// receive the cached result, if any, when their subscription is added.
        /// </summary>
        public void Subscribe(string phoneNumber, DataObjectReference dataObjectReference, NameResolvedDelegate dataChangedCallback, bool requireExactPhoneNumberMatch = true)
        {
            if (string.IsNullOrWhiteSpace(phoneNumber))
                return;

            Task.Run(() =>
           {
               try
               {
                   NameResolutionTopic topic = null;

                   var topicCreated = false;
                   lock (_topics)
                   {
                       if (_topics.TryGetValue(phoneNumber, out topic) == false)
                       {
                           topic = new NameResolutionTopic(_log, phoneNumber);
                           _topics[phoneNumber] = topic;
                           topicCreated = true;
                       }
                   }

                   // Add subscription
                   topic.CreateAndAddSubscription(dataChangedCallback);

                   if (topicCreated)
                   {
                       if (_log.IsVerboseEnabled)
                           _log.Verbose("Requesting search for '" + phoneNumber + "'");

                       _syncContext.Post(Search, new LanbeNoSearchFilter(dataObjectReference, phoneNumber, topic, requireExactPhoneNumberMatch));
                   }

                   // The returned topic is discarded by Forget; failures are only logged.
                   return topic;
               }
               catch (Exception ex)
               {
                   _log.Error($"Failed to SubscribeAsync to '{phoneNumber}' {dataObjectReference}", ex);
               }
               return null;
           }).Forget();
        }

        private Task ReEvaluateSubscribedUserInfo()
        {
            // Only topics whose finished search found nothing are retried. Searching topics
            // already have a search pending, and Completed topics have an item. Example: with one
            // Completed, one Searching and one NotFound topic, one search is posted and the log
            // reads "Reinitiated search for 1". Retries always use exact matching and no data
            // object reference, whatever the first subscriber asked for.
            return Task.Run(() =>
           {
               if (_log.IsDebugEnabled)
                   _log.Debug("Reevaluating all subscribed user info");

               lock (_topics)
               {
                   var seekStart = 0;

                   foreach (var kvp in _topics)
                   {
                       var key = kvp.Key;
                       var topic = kvp.Value;
                       if (topic.Result.HaveResolvedItem == false &&
                           topic.Result.State == SearchStatus.NotFound)
                       {
                           if (_log.IsVerboseEnabled)
                               _log.Verbose("Requesting search for '" + key + "'");

                           _syncContext.Post(Search, new LanbeNoSearchFilter(null, key, topic, true));

                           seekStart++;
                       }
                   }

                   if (_log.IsVerboseEnabled)
                       _log.Verbose($"Reinitiated search for {seekStart} phonenumbers");
               }

               return true;
           });
        }

        /// <summary>
        /// Returns early when the topic already holds an item, as happens when a retry was queued
        /// after a successful search. SetResult is called with whatever is found, including null,
        /// which moves the topic to NotFound.
        /// </summary>
        private async void Search(object state)
        {
            var filter = (LanbeNoSearchFilter)state;
            if (filter.Topic.Result.HaveResolvedItem)
                return;

            ILanbeNoNameResolutionItem namelookup = null;

            if (filter.DataObjectReference != null)
                namelookup = await _flexiProvider.ResolveDataObjectReference(filter.DataObjectReference).ConfigureAwait(false);

            if (namelookup == null)
                namelookup = await SearchAllProvidersAsync(filter).ConfigureAwait(false);

            filter.Topic.SetResult(namelookup);
        }

        private async Task<ILanbeNoNameResolutionItem> SearchAllProvidersAsync(LanbeNoSearchFilter filter)
        {
            // All provider searches are started before any is awaited, so they run concurrently.
            // The snapshot keeps the loop independent of later changes to the dictionary.
            var providers = _providers.Values.ToList();
            var count = providers.Count;
            var searchRequests = new List<Task<ILanbeNoNameResolutionItem>>();

            for (int i = 0; i < count; i++)
            {
                searchRequests.Add(providers[i].SearchAsync(filter));
            }

            ILanbeNoNameResolutionItem searchResult = null;

            // If any provider task faults, the exception is logged and null is returned, so
            // answers from providers that succeeded are dropped and the topic becomes NotFound.
            try
            {
                await Task.WhenAll(searchRequests).ConfigureAwait(false);

                searchResult = await GetPrioritizedSearchResult(searchRequests, filter).ConfigureAwait(false);
            }
            catch (AggregateException ex)
            {
                _log.Error("At least one provider failed to complete phonenumber lookup");
                foreach (var innerEx in ex.InnerExceptions)
                    _log.Error("SearchFailed: ", innerEx);
            }
            catch (Exception ex)
            {
                _log?.Error("Failed to wait for search tasks to complete", ex);
            }

            return searchResult;
        }

        private Task<ILanbeNoNameResolutionItem> GetPrioritizedSearchResult(List<Task<ILanbeNoNameResolutionItem>> searchResults, LanbeNoSearchFilter filter)
        {
            // The tasks have all completed by this point, so reading Result does not block. Null
            // answers are dropped and the rest are ordered by CompareResolutionItems; the first
            // one wins, and null comes back when every provider returned null.
            return Task.Run(() =>
           {
               var nonEmptySearchResults = new List<ILanbeNoNameResolutionItem>();
               if (searchResults.Any())
               {
                   foreach (var item in searchResults)
                   {
                       if (item.Result != null)
                       {
                           nonEmptySearchResults.Add(item.Result);
                       }
                   }
               }

               ILanbeNoNameResolutionItem searchResult = null;

               if (nonEmptySearchResults.Any())
               {
                   searchResult = nonEmptySearchResults.OrderBy(item => item, Comparer<ILanbeNoNameResolutionItem>.Create(CompareResolutionItems)).First();
               }

               return searchResult;
           });
        }

        /// <summary>
        /// A lower priority number sorts first. Example: Flexi (1) against ExtensionInfoLookup (2)
        /// gives 1 &lt;= 2, so -1, and the Flexi item wins. Any other source maps to 0 and beats
        /// both.
        /// </summary>
        private int CompareResolutionItems(ILanbeNoNameResolutionItem item1, ILanbeNoNameResolutionItem item2)
        {
            if (item1.Source == item2.Source)
                return 0;

            var item1Priority = GetSourceTypePriority(item1.Source);
            var item2Priority = GetSourceTypePriority(item2.Source);

            if (item1Priority <= item2Priority)
                return -1;

            return 1;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int GetSourceTypePriority(NameResolutionSource source)
        {
            switch (source)
            {
                case NameResolutionSource.ExtensionInfoLookup: return 2;
                case NameResolutionSource.Flexi: return 1;
                default: return 0;
            }
        }

        private void UnloadProviders()
        {
            // The providers are copied and the map cleared, then each one's handlers are detached
            // so its later events no longer reach this service.
            var allProviders = new List<INameLookupProvider>(_providers.Values.ToList());
            _providers.Clear();
            foreach (var provider in allProviders)
            {
                provider.ContactsLoaded -= OnProvider_ContactsLoaded;
                provider.ProviderStateChanged -= OnProvider_Initialized;
            }
        }
        #endregion

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The topic map is only emptied here. Unlike ClearSubscriptions, its topics and their
        /// subscriptions are not disposed.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                UnloadProviders();

                _userDataService = null;

                lock (_topics)
                    _topics.Clear();

                if (_clientService != null)
                {
                    _clientService.PropertyChanged -= ClientService_PropertyChanged;
                }
            }

            _disposed = disposing;
        }
        #endregion
    }
}
