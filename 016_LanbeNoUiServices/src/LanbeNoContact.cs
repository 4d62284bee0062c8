/*
 * Builds a contact item from one of three sources: an IContact, a ContactDataObject, or a ready
 * picture with a display name and optional destination. The first two constructors trim their name
 * fields through GetDisplayText. All three fill one private list that HasPhonenumbers and
 * Phonenumbers expose. For an IContact, each number's type is mapped to an ActionDataType, and the
 * number is kept only when its action class is Call or XmLine and it is not empty. For a
 * ContactDataObject, the picture is requested asynchronously, and OnImageRetrieved sets it later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Welnolin;
using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.DataObjects.Classes;
using LanbeNo.Ui.Infrastructure;


namespace LanbeNo.Ui.Services
{
    public class LanbeNoContact : ContentItemBase, ILanbeNoContact
    {
        public LanbeNoContact(IContact contact)
            :base(Platform.NullLogWriter)
        {
            // A null source throws at once, before any property or number is set.
            if (contact == null)
            {
                throw new ArgumentNullException("contact");
            }

            ObjectId = contact.Id;
            FirstName = GetDisplayText(contact.FirstName);
            LastName = GetDisplayText(contact.LastName);
            // Title and DisplayName share one trimmed value, and a null or blank display name
            // becomes "".
            Title = DisplayName = GetDisplayText(contact.DisplayName);
            CompanyName = GetDisplayText(contact.CompanyName);
            _picture = contact.Picture;
            foreach (var phoneNumber in contact.PhoneNumbers)
            {
                // The number's type goes through FromOutlookPhoneNumberType and then
                // ActionClassFromDataType. Any action class other than Call or XmLine falls out of
                // the switch, so that number is dropped.
                switch (ContentItemAction.ActionClassFromDataType(FromOutlookPhoneNumberType(phoneNumber.PhoneNumberType)))
                {
                    case ActionClasses.Call:
                        if (!phoneNumber.IsEmptyPhoneNumber)
                        {
                            _phonenumbers.Add(phoneNumber);
                        }
                        break;
                    case ActionClasses.XmLine:
                        if (!phoneNumber.IsEmptyPhoneNumber)
                        {
                            _phonenumbers.Add(phoneNumber);
                        }
                        break;
                } 
            }
        }
        public LanbeNoContact(ContactDataObject contactDataObject)
            : base(Platform.NullLogWriter)
        {
            if (contactDataObject == null)
            {
                throw new ArgumentNullException("contactDataObject");
            } 

            ObjectId = contactDataObject.ObjectId;
            FirstName = GetDisplayText(contactDataObject.GivenName);
            LastName = GetDisplayText(contactDataObject.Surname);
            Title = DisplayName = GetDisplayText(contactDataObject.CommonName);
            CompanyName = GetDisplayText(contactDataObject.Organization);
            // The image task chain is not awaited, so this constructor returns before any picture
            // exists. The continuation runs whatever the outcome, and OnImageRetrieved does the
            // filtering.
            ClientService.ClientContext.UserDataService.GetImageForUserDataObjectRefAsync(contactDataObject)
                .ContinueWith(OnImageRetrieved)
                .SuppressContextFlow()
                .Forget();
            // Only PhoneNumber attributes that are non-null and valid are read. Every value is
            // stored with type PhoneNumber, which FromOutlookPhoneNumberType would map to
            // CallableNoTitle.
            foreach (DataAttribute dataAttribute in contactDataObject)
            {
                if (dataAttribute.Type == DataAttributeType.PhoneNumber)
                {
                    if (!dataAttribute.IsNull && dataAttribute.IsValid)
                    {
                        // An array attribute adds one entry per element. A single attribute adds
                        // only element 0.
                        if (dataAttribute.IsArray)
                        {
                            for (int i = 0, count = dataAttribute.Count; i < count; ++i)
                            {
                                _phonenumbers.Add(new ContactPhoneNumber(ContactPhoneNumberType.PhoneNumber, dataAttribute.GetString(i)));    
                            }
                        }
                        else
                        {
                            _phonenumbers.Add(new ContactPhoneNumber(ContactPhoneNumberType.PhoneNumber, dataAttribute.GetString(0))); 
                        }
                    }
                }
            }

            // Mail addresses go into the same list with type EMail. This means a contact with only
            // a mail address still has HasPhonenumbers true.
            if (contactDataObject.HaveMailAddress)
            {
                DataAttribute mailAttribute = contactDataObject.GetAttribute("mail");
                for (int i = 0, count = mailAttribute.Count; i < count; ++i)
                {
                    string address = mailAttribute.GetString(i);
                    _phonenumbers.Add(new ContactPhoneNumber(ContactPhoneNumberType.EMail, address));                    
                }
            }
        }
        /// <summary>
        /// The display name is kept untrimmed if it has any non-blank character. FirstName,
        /// LastName and CompanyName are never assigned here, so they stay null.
        /// </summary>
        public LanbeNoContact(BitmapImage contactImage, string displayName, string destination = "")
            :base(Platform.NullLogWriter)
        {
            DisplayName = !string.IsNullOrWhiteSpace(displayName) ? displayName : "";
            Title = DisplayName;
            // A null or blank destination adds nothing, leaving the list empty.
            if (!string.IsNullOrWhiteSpace(destination))
            {
                _phonenumbers.Add(new ContactPhoneNumber(ContactPhoneNumberType.PhoneNumber, destination));
            }
            _picture = contactImage;
        }
        /// <summary>
        /// A faulted or canceled task, or a null image, leaves Picture unchanged. Result is read
        /// only after RanToCompletion, so no task exception is rethrown here.
        /// </summary>
        private void OnImageRetrieved(Task<BitmapImage> t)
        {
            if (t.Status == TaskStatus.RanToCompletion && t.Result != null)
            {
                Picture = t.Result;
            }
        }

        /// <summary>
        /// The same content type is reported whichever constructor built the item.
        /// </summary>
        public override ContentItemType ContentType
        {
            get { return ContentItemType.Outlook; }
        }

        public string FirstName { get; }
        public string LastName { get; }
        public string DisplayName { get; }
        public string CompanyName { get; }
        public string EMail { get; }
        public bool HasPhonenumbers { get { return _phonenumbers.Any(); } }
        /// <summary>
        /// Callers get a read-only wrapper over the live list, so they cannot add or remove
        /// numbers.
        /// </summary>
        public IReadOnlyList<IContactPhoneNumber> Phonenumbers { get {return _phonenumbers.AsReadOnly(); } }
        /// <summary>
        /// For example, "  Anna " returns "Anna", while null or "   " returns "".
        /// </summary>
        private static string GetDisplayText(string text)
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                return text.Trim();
            }
            return "";
        }

        /// <summary>
        /// Pager and Radio both map to Radio, and so does any type not listed. PhoneNumber maps to
        /// CallableNoTitle.
        /// </summary>
        private ActionDataType FromOutlookPhoneNumberType(ContactPhoneNumberType type)
        {
            switch (type)
            {
                case ContactPhoneNumberType.Assistant:
                    return ActionDataType.Assistant;
                case ContactPhoneNumberType.Business:
                    return ActionDataType.Business;
                case ContactPhoneNumberType.Business2:
                    return ActionDataType.Business2;
                case ContactPhoneNumberType.Car:
                    return ActionDataType.Car;
                case ContactPhoneNumberType.CompanyMain:
                    return ActionDataType.CompanyMain;
                case ContactPhoneNumberType.Home:
                    return ActionDataType.Home;
                case ContactPhoneNumberType.Home2:
                    return ActionDataType.Home2;
                case ContactPhoneNumberType.Mobile:
                    return ActionDataType.Mobile;
                case ContactPhoneNumberType.Other:
                    return ActionDataType.Other;
                case ContactPhoneNumberType.Pager:
                    return ActionDataType.Radio;
                case ContactPhoneNumberType.PhoneNumber:
                    return ActionDataType.CallableNoTitle;
                case ContactPhoneNumberType.Primary:
                    return ActionDataType.Primary;
                case ContactPhoneNumberType.Radio:
                    return ActionDataType.Radio;
                case ContactPhoneNumberType.EMail:
                    return ActionDataType.Email;
                default:
                    return ActionDataType.Radio;
            }
        }
        public override string ToString()
        {
            return "Contact: '" + DisplayName + "' - '" + FirstName + "' : '" + LastName + "'";
        }

        /// <summary>
        /// The guard makes a repeated Dispose(true) a no-op. Because _disposed takes the disposing
        /// value, a call with false leaves it false, so a later Dispose(true) still reaches
        /// base.Dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;// already disposed
            }
            _disposed = disposing;
            base.Dispose(disposing);
        }

        /// <summary>
        /// This list is filled by all three constructors and holds both phone and mail entries.
        /// </summary>
        private readonly List<IContactPhoneNumber> _phonenumbers = new List<IContactPhoneNumber>();


        private bool _disposed;
    }
}
