/*
 * A titled, editable value that can be called or blind transferred, flagged by data type and
 * presence.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public interface IDynamicfield : ICallable, IBlindTransferable
    {
        string Title { get; }
        string Value { get; set; }

        bool Missing { get; }

        bool HaveValue { get; }

        bool IsPhoneNumber { get; }
        bool IsMobile { get; }
        DynamicfieldDataType DataType { get; }
    }
}
