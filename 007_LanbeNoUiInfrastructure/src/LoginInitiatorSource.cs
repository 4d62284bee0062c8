/*
 * Source of a login attempt: the user, an automatic start, or a reconnect.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public enum LoginInitiatorSource
    {
        User,
        Automatic,
        Reconnect
    }
}
