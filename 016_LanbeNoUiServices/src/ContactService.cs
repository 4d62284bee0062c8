/*
 * Keeps an in-memory list of contacts mirrored from the contacts provider held by the client
 * context, and answers filtered lookups against it. The constructor subscribes to the provider's
 * state and load events. A state change sets IsInitialized, reports health and starts the service,
 * and each later load rebuilds the list while initialized and then re-raises ContactsLoaded.
 * CreateContact and AddContact throw until IsInitialized is true, while FindContacts returns an
 * empty result instead. The list is shared between the event handlers and callers, so each rebuild
 * and read takes a lock on it, and readers work on copies.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using Welnolin;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Infrastructure.Helpers;
using LanbeNo.Ui.Infrastructure.Contacts;

namespace LanbeNo.Ui.Services
{
    public sealed class ContactService<TParent> : ServiceBase<TParent> , IContactService
		where TParent : class
    {
		public event EventHandler<NameLookupProviderContactsLoadedEventArgs> ContactsLoaded;	
		
		private bool _disposed;
		private bool _isInitialized;

		public bool IsInitialized
		{
			get => _isInitialized;
			private set { if (_isInitialized != value) { _isInitialized = value; OnPropertyChanged(); } }
		}
		/// <summary>
		/// Locked on itself by every member that touches it. Contacts and FindContacts hand out
		/// copies, so callers never enumerate it while a reload clears and refills it.
		/// </summary>
		private readonly ObservableCollection<ILanbeNoContact> _contacts = new ObservableCollection<ILanbeNoContact>();		
        private readonly IContactsProvider _outlookContactsProvider;

		public ContactService()
            : base(Platform.Current.GetLogWriter("Contacts"))
        {
            IsInitialized = false;

            // Construction fails outright when the client context has no provider, so later
            // members can rely on this field being set.
            _outlookContactsProvider = ClientService.ClientContext.OutlookContactsProvider ?? throw new InvalidOperationException("Did not get an outlook contacts object from client service");
            _outlookContactsProvider.ProviderStateChanged += OnOutlookContacts_ProviderStateChanged;
            _outlookContactsProvider.ContactsLoaded += OnOutlookContacts_ContactsLoaded;
        }

		private void OnOutlookContacts_ContactsLoaded(object sender, NameLookupProviderContactsLoadedEventArgs e)
		{
			// Loads that arrive before the provider reports Initialized leave the list untouched,
			// but subscribers are still notified.
			if (IsInitialized)
			{
				this.LoadOutlookContacts();
			}

			// Forwards the provider's own sender and arguments, so listeners see the provider as
			// sender rather than this service.
			this.ContactsLoaded?.Invoke(sender, e);			
		}

		private void OnOutlookContacts_ProviderStateChanged(object sender, NameLookupProviderStateChangedEventArgs e)
		{
			var initialized = (e.State == NameLookupProviderState.Initialized);
			this.IsInitialized = initialized;

			// Enabled is re-read from settings on each state change, with true passed as the
			// fallback.
			this.Enabled = LanbeNoSettings.GetSetting<bool>("Outlook", "Enabled", true);

			var healthReport = new ContactsHealthReport("OutlookDomainId")
				{
					Title = "Microsoft Outlook client",
				};
			healthReport.SetProviderState(e.State);

			ClientService.ClientContext.HealthService.SetHealthState("ContactIntegrationsId", healthReport, false);

			// Start is called for every state change, not only when the new state is Initialized.
			this.Start();

			ClientService.ClientContext.SetServiceStateChanged(this);
		}

		private void LoadOutlookContacts()
		{
			if (Log.IsVerboseEnabled)
			{
                Log.Verbose(String.Format("LoadOutlookContacts(). Will load {0} contact(s).", _outlookContactsProvider?.Contacts?.Count));
            }

			// The new list is built outside the lock, so walking the provider's contacts does not
			// hold up readers; the lock then covers only the swap.
			var outlookContacts = new List<ILanbeNoContact>();

            var contacts = _outlookContactsProvider?.Contacts;
            if (contacts != null && contacts.Any())
            {
                foreach (var contact in contacts)
                {
                    // Only contacts with at least one phone number are kept, so a provider with 10
                    // contacts of which 3 have numbers yields a list of 3.
                    if (contact.PhoneNumbers.Any())
                    {
                        outlookContacts.Add(new LanbeNoContact(contact));
                    }
                }
            }

			int count = 0;
			// Clear and AddRange run under one lock, so any reader that also locks sees either the
			// old list or the new one, never a half-filled one.
			lock (this._contacts)
			{
				this._contacts.Clear();
				this._contacts.AddRange(outlookContacts);
				count = outlookContacts.Count;
			}

			if (Log.IsVerboseEnabled)
			{
                Log.Verbose(String.Format("LoadOutlookContacts() completed. {0} loaded..", count));
            }
		}

		private void EnsureInitialized()
		{
			if (this.IsInitialized == false)
			{
				throw new InvalidOperationException("ContactService must be initialized before calling CreateContact");
			}
		}

		public ModifiableContact CreateContact()
		{
			this.EnsureInitialized();

			return new ModifiableContact();
		}

		public IList<ILanbeNoContact> Contacts
		{
			get
			{
				lock (this._contacts)
				{
					// Returns a snapshot array that later reloads do not change; because arrays
					// are fixed-size, adding to it or removing from it throws.
					return this._contacts.ToArray();
				}
			}
		}

		public Task AddContact(IContact contact)
		{
			this.EnsureInitialized();

			// The info notification is sent before the provider call, so users see it even if the
			// add later fails.
			ClientService.ClientContext.NotificationService.Info(Infrastructure.Properties.Resources.ContactAddRequestSent);

			// The continuation handles failures itself. A faulted add is only logged, so the
			// returned task still completes normally, while a false result shows an error
			// notification.
			var task = this._outlookContactsProvider.AddContact(contact)
				.ContinueWith(
				prevTask =>
					{
						if (prevTask.IsFaulted)
						{
							Log.Error("Failed to add contact", prevTask.Exception);
							return;
						}
						if (!prevTask.Result)
						{
							ClientService.ClientContext.NotificationService.Error(Infrastructure.Properties.Resources.ContactAddRequestFailed);
						}
					});
			return task;
		}

		public IEnumerable<ILanbeNoContact> FindContacts(string filter, int? maxCount = null, bool requirePhonenumber = false)
		{
			var result = new List<ILanbeNoContact>();

			if (this.IsInitialized == false)
			{
				return result;
			}

			Regex regex;
			try
			{
				// The filter is turned into a case-insensitive pattern; if building or compiling
				// it throws, the search logs a warning and returns no matches.
				regex = new Regex(RegularExpressionHelper.RegexFromFilter(filter), RegexOptions.IgnoreCase);
			}
			catch (Exception ex)
			{
				Log.Warn("Failed to generate contact search filter", ex);
				return result;
			}

			List<ILanbeNoContact> contacts;
			lock (this._contacts)
			{
				contacts = new List<ILanbeNoContact>(this._contacts);
			}

			if (contacts.Any())
			{
				var matchList = new List<ILanbeNoContact>();
				foreach(var contact in contacts)
				{
					// A contact matches when either its display name or its company name matches
					// the pattern.
					if (regex.IsMatch(contact.DisplayName) || regex.IsMatch(contact.CompanyName))
					{

						if (requirePhonenumber)
						{
							if (contact.HasPhonenumbers)
							{
								matchList.Add(contact);
							}
						}
						else
						{
							matchList.Add(contact);
						}

					}
				}

				if (matchList.Any())
				{
					// Matches are sorted by display name before truncation, so maxCount keeps the
					// alphabetically first ones.
					var matches = matchList.OrderBy(x => x.DisplayName).ToList();
					if (maxCount != null && maxCount.Value > 0)
					{
						int count = matches.Count;
						// For example, 7 matches with maxCount 5 keep 5, and maxCount 10 keeps all
						// 7; a null, 0 or negative maxCount means no limit.
						int max = (maxCount.Value > count) ? count : maxCount.Value;

						result.AddRange(matches.GetRange(0, max));
					}
					else
					{
						result.AddRange(matches);
					}
				}
			}

			return result;
		}

        protected override void OnStarting()
        {
			if (this.IsInitialized)
			{
				// Raised with this service as sender and newly built arguments, unlike the events
				// forwarded from the provider.
				ContactsLoaded?.Invoke(this, new NameLookupProviderContactsLoadedEventArgs(null, false));
			}

			ClientService.ClientContext.SetServiceStateChanged(this);
        }

        protected override void OnStopping()
        {
			ClientService.ClientContext.SetServiceStateChanged(this);
        }

		protected override void Dispose(bool disposing)
		{
			// Once a disposing call has set the flag, repeat calls return here without reaching
			// the base.
			if (_disposed)
			{ 
				return; 
			}

			if (disposing)
			{	
                // dispose managed resources
                if (_outlookContactsProvider != null)
                {
                    _outlookContactsProvider.ProviderStateChanged -= OnOutlookContacts_ProviderStateChanged;
                }
			}

			this._disposed = disposing;

			base.Dispose(disposing);
		}
	}
}
