using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Contact read model where every optional value has a Have flag to check before reading it.
    /// </summary>
    public interface IContact
    {
        string Id { get; }
        string FirstName { get; }
        string LastName { get; }
        string DisplayName { get; }
        string CompanyName { get; }
        BitmapImage Picture { get; }

        IContactPhoneNumber PrimaryPhone { get; }
        Collection<IContactPhoneNumber> PhoneNumbers { get; }

        bool HaveId { get; }
        bool HaveFirstname { get; }
        bool HaveLastname { get; }
        bool HaveDisplayName { get; }
        bool HaveCompanyName { get; }
        bool HavePicture { get; }
        bool HasPhoneNumbers { get; }
        bool HavePrimaryPhone { get; }

        /// <summary>
        ///     Make this contact unique by using the source system's identity for the contact
        ///     In most cases the change to the contact is made through a mutable contact representation
        ///     and this method allows for re-identifcation before applying the change onto the
        ///     source contact system.
        /// </summary>
        IContact WithId(string id);

        /// <summary>
        /// One string holding all the phone numbers, so a text filter can match any of them.
        /// </summary>
        string SearchablePhoneNumbers { get; }

        void AddPhoneNumber(ContactPhoneNumberType phoneNumberType, string phoneNumber);
    }
}
