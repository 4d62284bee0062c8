using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media.Imaging;

using LanbeNo.Ui.Infrastructure.Helpers;

namespace LanbeNo.Ui.Infrastructure.Contacts
{
    /// <summary>
    /// Implementation of a user from the Directory or Contact Center
    /// </summary>
    public class Contact : IContact
    {
        // Local constants (none)
        // Local enums (none)
        // Local delegates (none)
        // Local events (none)
        // Constructors


        /// <summary>
        /// Default constructor for the class.
        /// </summary>
        private Contact()
        {
        }

        /// <summary>
        /// Constructs a new instance of the Contact class.
        /// </summary>
        /// <param name="id">The identifier.</param>
		/// <param name="firstName">The first name.</param>
		/// <param name="lastName">The last name.</param>
		/// <param name="displayName">The display name.</param>
		/// <param name="companyName">Name of the company.</param>
        public Contact(string id, string firstName, string lastName, string displayName, string companyName)
        {
            _id = id;
            _firstName = firstName;
            _lastName = lastName;
            _displayName = displayName;
            _companyName = companyName;
        }

        /// <summary>
        /// Constructs a new instance of the Contact class, including an image.
        /// </summary>
        /// <param name="id">The identifier.</param>
		/// <param name="firstName">The first name.</param>
		/// <param name="lastName">The last name.</param>
		/// <param name="displayName">The display name.</param>
		/// <param name="companyName">Name of the company.</param>
		/// <param name="image">The image.</param>
        public Contact(string id, string firstName, string lastName, string displayName, string companyName, BitmapImage image)
            : this(id, firstName, lastName, displayName, companyName)
        {
            _image = image;
        }

        /// <summary>
        /// Constructs a new instance of the Contact class.
        /// </summary>
        /// <param name="c">The contact to clone information from.</param>
        /// <remarks>This is used as the standard duplication function.</remarks>
        public Contact(IContact c)
        {
            // A null source leaves the contact with the field defaults: empty strings, no picture,
            // no primary phone and no numbers.
            if (c != null)
            {
                _id = c.Id;
                _firstName = c.FirstName;
                _lastName = c.LastName;
                _displayName = c.DisplayName;
                _companyName = c.CompanyName;
                _image = c.Picture;
                // The primary phone is assigned before the loop, so any number of type Primary in
                // the list replaces it with a new ContactPhoneNumber built by AddPhoneNumber.
                _primaryPhone = c.PrimaryPhone;
                // Numbers go through AddPhoneNumber so that SearchablePhoneNumbers is rebuilt from
                // them rather than taken from the source.
                foreach (IContactPhoneNumber n in c.PhoneNumbers)
                {
                    AddPhoneNumber(n.PhoneNumberType, n.PhoneNumber);
                }
            }
        }


        /// <summary>
        /// Constructs a new Contact instance with a new identity
        /// </summary>
        /// <param name="id">The new identifier.</param>
        /// <returns>A copy of this contact carrying the new identifier.</returns>
        public IContact WithId(string id)
        {
            // Unlike the copy constructor, this keeps the same number instances and takes the
            // search string as it is, because the numbers are added directly and not through
            // AddPhoneNumber.
            Contact c = new Contact(
                id,
                _firstName,
                _lastName,
                _displayName,
                _companyName,
                _image)
            {
                SearchablePhoneNumbers = this.SearchablePhoneNumbers
            };

            c._phoneNumbers.AddRange(_phoneNumbers);
            // Set after AddRange because AddRange bypasses AddPhoneNumber, which would otherwise
            // be the only place to set the primary phone.
            c._primaryPhone = this._primaryPhone;

            return c;
        }


        // Properties
        
        /// <summary>
        /// Gets the identifier.
        /// </summary>
        /// <value>The identifier.</value>
        public string Id
        {
            get
            {
                return _id;
            }
        }

        /// <summary>
        /// Gets the first name.
        /// </summary>
        /// <value>The first name.</value>
        public string FirstName
        {
            get
            {
                return _firstName;
            }
        }

        /// <summary>
        /// Gets the last name.
        /// </summary>
        /// <value>The last name.</value>
        public string LastName
        {
            get
            {
                return _lastName;
            }
        }

        /// <summary>
        /// Gets the display name.
        /// </summary>
        /// <value>The display name.</value>
        public string DisplayName
        {
            get
            {
                // The name falls back in order: display name, then first and last name, then the
                // first stored number, then an empty string.
                if (!string.IsNullOrWhiteSpace(_displayName))
                {
                    return _displayName;
                }
                else
                {
                    string name = _firstName + " " + _lastName;
                    // Trim removes the joining space when one part is empty, so first "" and last
                    // "Smith" gives "Smith" and two empty names give "".
                    name = name.Trim();
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        // This takes the first number in insertion order, which is not necessarily
                        // the primary number.
                        var p = _phoneNumbers.FirstOrDefault();
                        if (p != null)
                        {
                            name = p.PhoneNumber;
                        }
                        else
                        {
                            name = "";
                        }
                    }
                    return name;
                }
            }
        }

        /// <summary>
        /// Gets the name of the company.
        /// </summary>
        /// <value>The name of the company.</value>
        public string CompanyName
        {
            get
            {
                return _companyName;
            }
        }

        /// <summary>
        /// Gets the phone numbers.
        /// </summary>
        /// <value>The phone numbers.</value>
        public Collection<IContactPhoneNumber> PhoneNumbers
        {
            get
            {
                return _phoneNumbers;
            }
        }

        /// <summary>
        /// The primary phone number of the contact
        /// </summary>
        public IContactPhoneNumber PrimaryPhone
        {
            get { return _primaryPhone; }
            private set { _primaryPhone = value; }
        }

		/// <summary>
		/// Gets whether there is a picture to present
		/// </summary>
		public bool HavePicture
        {
            get { return _image != null; }
        }

		/// <summary>
		/// Gets whether there is a any phone number to present
		/// </summary>
		public bool HasPhoneNumbers
        {
            // The list is readonly and always initialised, so this is never null here, and an
            // empty list gives false.
            get { return _phoneNumbers?.Any() == true; }
        }

		/// <summary>
		/// Gets whether there is an identifier for the contact
		/// </summary>
		public bool HaveId
        {
            get { return !string.IsNullOrWhiteSpace(_id); }
        }

		/// <summary>
		/// Gets whether there is a first name for the contact
		/// </summary>
		public bool HaveFirstname
        {
            get { return !string.IsNullOrWhiteSpace(_firstName); }
        }

		/// <summary>
		/// Gets whether there is a last name for the contact
		/// </summary>
		public bool HaveLastname
        {
            get { return !string.IsNullOrWhiteSpace(_lastName); }
        }

		/// <summary>
		/// Gets whether there is a display name for the contact
		/// </summary>
		public bool HaveDisplayName
        {
            get { return !string.IsNullOrWhiteSpace(_displayName); }
        }

		/// <summary>
		/// Gets whether there is a company for the contact
		/// </summary>
		public bool HaveCompanyName
        {
            get { return !string.IsNullOrWhiteSpace(_companyName); }
        }

		/// <summary>
		/// Gets whether there is a primary numner for the contact
		/// </summary>
		public bool HavePrimaryPhone
        {
            // A primary number that is present but flagged empty also counts as no primary phone.
            get { return (_primaryPhone != null && !_primaryPhone.IsEmptyPhoneNumber); }
        }

		/// <summary>
		/// A trend field to get all available numbers in this field for easier search queries
		/// </summary>
		public string SearchablePhoneNumbers
        {
            get { return _searchablePhoneNumbers; }
            private set
            {
                _searchablePhoneNumbers = value;
            }
        }

        /// <summary>
        /// Gets the picture.
        /// </summary>
        /// <value>The picture.</value>
        public BitmapImage Picture
        {
            get
            {
                return _image;
            }
        }

        // Methods

		/// <summary>
		/// Adds the phone number.
		/// </summary>
		/// <param name="phoneNumberType">Type of the phone number.</param>
		/// <param name="phoneNumber">The phone number.</param>
		public void AddPhoneNumber(ContactPhoneNumberType phoneNumberType, string phoneNumber)
        {
            var nmb = new ContactPhoneNumber(phoneNumberType, phoneNumber);
            // A later Primary number replaces an earlier one, so the last Primary added wins,
            // while every number is still appended to the list.
            if (phoneNumberType == ContactPhoneNumberType.Primary)
            {
                _primaryPhone = nmb;
            }
            _phoneNumbers.Add(nmb);
            // Each call appends a space and the cleaned number, so the string starts with a space
            // and a number added twice appears twice.
            SearchablePhoneNumbers += " " + PhoneNumberHelper.Cleanup(phoneNumber);
        }

        public override string ToString()
        {
            return "Contact: '" + this.DisplayName + "'";
        }

        // Protected methods (none)
        // Private methods (none)
        // Fields
        private readonly BitmapImage _image;
        /// <summary>
        /// The public constructors overwrite these empty-string defaults with whatever they are
        /// given, null included.
        /// </summary>
        private IContactPhoneNumber _primaryPhone = null;
        private readonly Collection<IContactPhoneNumber> _phoneNumbers = new Collection<IContactPhoneNumber>();
        private readonly string _id = "";
        private readonly string _firstName = "";
        private readonly string _lastName = "";
        private readonly string _displayName = "";
        private readonly string _companyName = "";
        private string _searchablePhoneNumbers = "";
    }
}
