using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Welnolin;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Contacts;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Infrastructure.Outlook;

namespace LanbeNo.Ui.OutlookInterop {
    /// <summary>
    /// Reads the contacts folder of the running Outlook through its object model, reached late
    /// bound (IDispatch) from the instance NativeMethods.GetActiveObject returns. When no Outlook
    /// runs the provider goes to Failed and holds no contacts.
    /// </summary>
    public sealed class OutlookContactsInterop : IOutlookContactsInterop {
        // CLSID of Outlook.Application
        private static readonly Guid ms_outlookApplicationClsid = new Guid("0006F03A-0000-0000-C000-000000000046");
        /// <summary>
        /// Outlook object model values: the default contacts folder, the contact item kind for
        /// CreateItem, and the Class of a contact item.
        /// </summary>
        private const int OlFolderContacts = 10;
        private const int OlContactItem = 2;
        private const int OlContact = 40;

        // The contact item properties holding each kind of number.
        private static readonly KeyValuePair<ContactPhoneNumberType, string>[] ms_numberProperties = {
            Pair(ContactPhoneNumberType.Assistant, "AssistantTelephoneNumber"),
            Pair(ContactPhoneNumberType.Business, "BusinessTelephoneNumber"),
            Pair(ContactPhoneNumberType.Business2, "Business2TelephoneNumber"),
            Pair(ContactPhoneNumberType.Callback, "CallbackTelephoneNumber"),
            Pair(ContactPhoneNumberType.Car, "CarTelephoneNumber"),
            Pair(ContactPhoneNumberType.CompanyMain, "CompanyMainTelephoneNumber"),
            Pair(ContactPhoneNumberType.Home, "HomeTelephoneNumber"),
            Pair(ContactPhoneNumberType.Home2, "Home2TelephoneNumber"),
            Pair(ContactPhoneNumberType.Mobile, "MobileTelephoneNumber"),
            Pair(ContactPhoneNumberType.Other, "OtherTelephoneNumber"),
            Pair(ContactPhoneNumberType.Primary, "PrimaryTelephoneNumber"),
            Pair(ContactPhoneNumberType.Radio, "RadioTelephoneNumber"),
            Pair(ContactPhoneNumberType.TTYTDD, "TTYTDDTelephoneNumber"),
            Pair(ContactPhoneNumberType.Pager, "PagerNumber"),
            Pair(ContactPhoneNumberType.EMail, "Email1Address"),
        };

        private readonly LogWriter _log = Platform.Current.GetLogWriter("Outlook");
        private readonly List<IContact> _contacts = new List<IContact>();
        private IContactIntegrationContext _context;
        private object _application;
        private NameLookupProviderState _providerStatus;

        public event EventHandler<NameLookupProviderStateChangedEventArgs> ProviderStateChanged;
        public event EventHandler<NameLookupProviderContactsLoadedEventArgs> ContactsLoaded;

        /// <summary>
        /// A copy taken under the lock, so callers can enumerate while loading or adding changes
        /// the list.
        /// </summary>
        public IEnumerable<IContact> Contacts {
            get {
                lock(_contacts)
                    return _contacts.ToArray();
            }
        }

        public bool IsInitialized => _providerStatus == NameLookupProviderState.Initialized;

        public NameLookupProviderState ProviderStatus => _providerStatus;

        /// <summary>
        /// Initializing is set before the task starts, so callers see it at once. Loading errors
        /// are logged and end in Failed instead of faulting the task.
        /// </summary>
        public Task InitializeAsync(IContactIntegrationContext context) {
            _context = context;
            SetStatus(NameLookupProviderState.Initializing);
            return Task.Run(() => {
                try {
                    _application = GetRunningOutlook();
                    var contacts = LoadContacts();
                    // Replaces the list in one locked step, so initializing again does not
                    // duplicate contacts.
                    lock(_contacts) {
                        _contacts.Clear();
                        _contacts.AddRange(contacts);
                    }
                    SetStatus(NameLookupProviderState.Initialized);
                    // Raised after the status change, with a copy of all contacts.
                    ContactsLoaded?.Invoke(this, new NameLookupProviderContactsLoadedEventArgs(Contacts, true));
                } catch(Exception ex) {
                    _log.Warn("Outlook contacts are not available", ex);
                    // Only denied access is shown to the user; other failures are only logged.
                    if(ex is OutlookContactAccessPermissionDeniedException)
                        _context?.NotificationService?.Warn(ex.Message);
                    // A failure leaves earlier contacts in the list; only a successful load
                    // replaces them.
                    SetStatus(NameLookupProviderState.Failed);
                }
            });
        }

        public Task<bool> AddContact(IContact contact) {
            return Task.Run(() => {
                // Returns false rather than throwing when not initialized or when given null.
                if(!IsInitialized || contact == null)
                    return false;
                try {
                    var item = Invoke(_application, "CreateItem", OlContactItem);
                    Set(item, "FirstName", contact.FirstName);
                    Set(item, "LastName", contact.LastName);
                    Set(item, "CompanyName", contact.CompanyName);
                    // FullName is set only for a contact that has a display name.
                    if(contact.HaveDisplayName)
                        Set(item, "FullName", contact.DisplayName);
                    foreach(var number in contact.PhoneNumbers) {
                        // Types without an entry in the table go to OtherTelephoneNumber. Two
                        // numbers of one type write the same property, and the later one wins.
                        var property = ms_numberProperties.FirstOrDefault(p => p.Key == number.PhoneNumberType).Value ?? "OtherTelephoneNumber";
                        Set(item, property, number.PhoneNumber);
                    }
                    Invoke(item, "Save");
                    // EntryID is read after Save, because Outlook assigns it when the item is
                    // saved.
                    var added = contact.WithId((string) Get(item, "EntryID"));
                    lock(_contacts)
                        _contacts.Add(added);
                    // Only the new contact is announced, not the whole list.
                    ContactsLoaded?.Invoke(this, new NameLookupProviderContactsLoadedEventArgs(new[] { added }, true));
                    return true;
                } catch(Exception ex) {
                    _log.Error("Failed to add contact " + contact, ex);
                    return false;
                }
            });
        }

        public void Dispose() {
            // Handlers are dropped first, so no event reaches them during teardown.
            ProviderStateChanged = null;
            ContactsLoaded = null;
            // Only a COM object holds a reference that needs releasing.
            if(_application != null && Marshal.IsComObject(_application))
                Marshal.ReleaseComObject(_application);
            _application = null;
        }

        private void SetStatus(NameLookupProviderState state) {
            // An unchanged state raises nothing, so repeated calls make no noise.
            if(_providerStatus == state)
                return;
            _providerStatus = state;
            ProviderStateChanged?.Invoke(this, new NameLookupProviderStateChangedEventArgs(state));
        }

        private static object GetRunningOutlook() {
            var clsid = ms_outlookApplicationClsid;
            NativeMethods.GetActiveObject(ref clsid, IntPtr.Zero, out var application);
            return application;
        }

        private List<IContact> LoadContacts() {
            var result = new List<IContact>();
            try {
                var folder = Invoke(Invoke(_application, "GetNamespace", "MAPI"), "GetDefaultFolder", OlFolderContacts);
                var items = Get(folder, "Items");
                var count = (int) Get(items, "Count");
                // Outlook collections count from 1.
                for(var i = 1; i <= count; i++) {
                    var item = Invoke(items, "Item", i);
                    // The contacts folder can hold other item kinds, such as distribution lists;
                    // only contact items are read.
                    if((int) Get(item, "Class") != OlContact)
                        continue;
                    try {
                        result.Add(LoadContact(item));
                    } catch(OutlookLoadContactFailedException ex) {
                        _log.Warn(ex.Message, ex.InnerException);
                    }
                }
            } catch(UnauthorizedAccessException ex) {
                throw new OutlookContactAccessPermissionDeniedException("Access to the Outlook contacts was denied", ex);
            }
            return result;
        }

        private static IContact LoadContact(object item) {
            try {
                var contact = new Contact((string) Get(item, "EntryID"), (string) Get(item, "FirstName"), (string) Get(item, "LastName"),
                    (string) Get(item, "FullName"), (string) Get(item, "CompanyName"));
                foreach(var p in ms_numberProperties) {
                    // Empty or whitespace numbers are skipped, so a contact holds only numbers it
                    // actually has.
                    var number = Get(item, p.Value) as string;
                    if(!string.IsNullOrWhiteSpace(number))
                        contact.AddPhoneNumber(p.Key, number);
                }
                return contact;
            } catch(COMException ex) {
                throw new OutlookLoadContactFailedException("Failed to load an Outlook contact", ex);
            }
        }

        /// <summary>
        /// Late-bound calls by name through IDispatch; a misspelt name fails only at run time.
        /// </summary>
        private static object Get(object target, string name) =>
            target.GetType().InvokeMember(name, BindingFlags.GetProperty, null, target, null);

        private static void Set(object target, string name, object value) =>
            target.GetType().InvokeMember(name, BindingFlags.SetProperty, null, target, new[] { value });

        private static object Invoke(object target, string name, params object[] args) =>
            target.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, target, args);

        private static KeyValuePair<ContactPhoneNumberType, string> Pair(ContactPhoneNumberType type, string property) =>
            new KeyValuePair<ContactPhoneNumberType, string>(type, property);
    }
}
