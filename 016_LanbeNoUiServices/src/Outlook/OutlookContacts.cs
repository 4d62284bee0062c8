using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Welnolin;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Contacts;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Infrastructure.Helpers;
using LanbeNo.Ui.Infrastructure.Outlook;
using LanbeNo.Ui.OutlookInterop;

namespace LanbeNo.Ui.Services.Outlook
{
    /// <summary>
    /// The contacts of the running Outlook as a contacts provider and a name lookup provider. The
    /// Outlook side is the interop of LanbeNo.Ui.OutlookInterop; its events are passed on with this
    /// provider as sender.
    /// </summary>
    public sealed class OutlookContacts : IContactsProvider, IContactIntegrationContext
    {
        /// <summary>
        /// A constant, so the provider id is the same in every instance and every run.
        /// </summary>
        private static readonly Guid ms_providerId = new Guid("B0E8C7A4-6F2D-4C39-8E51-3A7D9C2F4E60");

        private readonly IOutlookContactsInterop _interop;
        private readonly LogWriter _log;
        private bool _contactsLoadCompleted;

        public event EventHandler<NameLookupProviderStateChangedEventArgs> ProviderStateChanged;

        public event EventHandler<NameLookupProviderContactsLoadedEventArgs> ContactsLoaded;

        public OutlookContacts()
            : this(new OutlookContactsInterop())
        {
        }

        internal OutlookContacts(IOutlookContactsInterop interop)
        {
            _log = Platform.Current.GetLogWriter(LanbeNoPlatformSettings.Logs.Outlook)[nameof(OutlookContacts)];
            _interop = interop;
            _interop.ProviderStateChanged += OnInterop_ProviderStateChanged;
            _interop.ContactsLoaded += OnInterop_ContactsLoaded;
        }

        /// <summary>
        /// A new list on every read; changing it does not touch the interop's contacts.
        /// </summary>
        public List<IContact> Contacts => _interop.Contacts.ToList();

        public NameLookupProviderState ProviderStatus => _interop.ProviderStatus;

        public bool ContactsLoadCompleted => _contactsLoadCompleted;

        public Guid ProviderId => ms_providerId;

        public string Name => "Outlook";

        INotificationService IContactIntegrationContext.NotificationService => ClientService.ClientContext?.NotificationService;

        IHealthService IContactIntegrationContext.HealthService => ClientService.ClientContext?.HealthService;

        public void Initialize()
        {
            _log.Info("Initializing the Outlook contacts");
            // Initialization runs in the background. State and load progress come back through the
            // interop events.
            _interop.InitializeAsync(this).Forget();
        }

        public Task<bool> AddContact(IContact contact)
        {
            return _interop.AddContact(contact);
        }

        /// <summary>
        /// The first contact holding the number; without an exact match a number that ends with
        /// the searched one (or the other way round) also matches.
        /// </summary>
        public Task<ILanbeNoNameResolutionItem> SearchAsync(ILanbeNoSearchFilter searchData)
        {
            ILanbeNoNameResolutionItem result = null;
            // The searched number is scrubbed the same way as the contact numbers, so formatting
            // alone does not prevent a match.
            var number = PhoneNumberHelper.ScrubbDestination(searchData?.Phonenumber);
            // An empty number or an uninitialized interop yields null.
            if (number.Length > 0 && _interop.IsInitialized)
            {
                foreach (var contact in _interop.Contacts)
                {
                    // The first contact in interop order wins, and within it the first matching
                    // number.
                    var match = contact.PhoneNumbers.FirstOrDefault(p => IsMatch(PhoneNumberHelper.ScrubbDestination(p.PhoneNumber), number, searchData.RequireExactMatch));
                    if (match != null)
                    {
                        result = new NameResolutionItem(contact.DisplayName, match.PhoneNumber, NameResolutionSource.Outlook);
                        break;
                    }
                }
            }
            return Task.FromResult(result);
        }

        private static bool IsMatch(string contactNumber, string number, bool exact)
        {
            // An empty contact number must be rejected. Every string ends with "", so it would
            // match any search.
            if (contactNumber.Length == 0)
                return false;
            if (exact)
                return contactNumber == number;
            // Suffixes match both ways: "4930123456" matches a search for "123456", and "123456"
            // matches a search for "4930123456".
            return contactNumber.EndsWith(number, StringComparison.Ordinal) || number.EndsWith(contactNumber, StringComparison.Ordinal);
        }

        private void OnInterop_ProviderStateChanged(object sender, NameLookupProviderStateChangedEventArgs e)
        {
            _log.Info("Outlook contacts are " + e.State);
            ProviderStateChanged?.Invoke(this, e);
        }

        private void OnInterop_ContactsLoaded(object sender, NameLookupProviderContactsLoadedEventArgs e)
        {
            // Set once and never reset, so it stays true after the first completed load.
            if (e.IsCompleted)
                _contactsLoadCompleted = true;
            ContactsLoaded?.Invoke(this, e);
        }

        public void Dispose()
        {
            _interop.ProviderStateChanged -= OnInterop_ProviderStateChanged;
            _interop.ContactsLoaded -= OnInterop_ContactsLoaded;
            _interop.Dispose();
        }
    }
}
