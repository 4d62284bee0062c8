using System.Collections.Generic;
using LanbeNo.Ui.Infrastructure.Contacts;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// A contact being put together before it is added; AsContact makes the stored contact.
    /// </summary>
    public class ModifiableContact
    {
        /// <summary>
        /// Every text starts empty rather than null, so AsContact never passes null names to
        /// Contact.
        /// </summary>
        public string Id { get; set; } = string.Empty;

        public string FirstName { get; set; } = string.Empty;

        public string LastName { get; set; } = string.Empty;

        public string Displayname { get; set; } = string.Empty;

        public string CompanyName { get; set; } = string.Empty;

        public List<ContactPhoneNumber> Phonenumbers { get; } = new List<ContactPhoneNumber>();

        public IContact AsContact()
        {
            var contact = new Contact(Id, FirstName, LastName, Displayname, CompanyName);
            // Numbers are added in list order, empty ones included; nothing is filtered here.
            foreach (var number in Phonenumbers)
                contact.AddPhoneNumber(number.PhoneNumberType, number.PhoneNumber);
            return contact;
        }
    }
}
