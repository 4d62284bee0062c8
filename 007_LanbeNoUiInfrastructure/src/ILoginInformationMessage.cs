/*
 * Pairs a login message text with its MessageInfoLevel.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public interface ILoginInformationMessage
    {
        string Message { get; }

        MessageInfoLevel Level { get; }
    }
}
