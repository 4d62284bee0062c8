/*
 * Notification levels, with Default and Success numbered after Error.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public enum NotificationLevel
    {
        None,
        Logo,
        Information,
        Warning,
        Error,

        Default,

        Success
    }
}
