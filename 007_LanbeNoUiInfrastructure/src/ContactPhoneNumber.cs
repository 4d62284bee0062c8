namespace LanbeNo.Ui.Infrastructure
{
    public class ContactPhoneNumber : IContactPhoneNumber
    {
        public ContactPhoneNumber(ContactPhoneNumberType phoneNumberType, string phoneNumber)
        {
            PhoneNumberType = phoneNumberType;
            // Null becomes empty, so PhoneNumber and ToString never return null. Whitespace-only
            // numbers count as empty.
            PhoneNumber = phoneNumber ?? string.Empty;
        }

        public ContactPhoneNumberType PhoneNumberType { get; }

        public string PhoneNumber { get; }

        public bool IsEmptyPhoneNumber => string.IsNullOrWhiteSpace(PhoneNumber);

        public bool HavePhoneNumber => !IsEmptyPhoneNumber;

        public override string ToString() => PhoneNumber;
    }
}
