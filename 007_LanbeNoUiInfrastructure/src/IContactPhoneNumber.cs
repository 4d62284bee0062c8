/*
 * One typed contact phone number, with flags for empty and present values.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public interface IContactPhoneNumber
    {
        ContactPhoneNumberType PhoneNumberType { get; }
        string PhoneNumber { get; }
        bool IsEmptyPhoneNumber { get; }
        bool HavePhoneNumber { get; }
    }
}
