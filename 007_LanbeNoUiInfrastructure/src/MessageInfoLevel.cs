/*
 * Message severity levels, numbered from Debug at 0 to None at 5.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public enum MessageInfoLevel
    {
        Debug,
        Information,
        Warning,
        Error,

        FatalError,

        None
    }
}
