/*
 * Who started a login: nobody, the server, or the user.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public enum LoginInitiator
    {
        None,
        Server,
        UserInitiated
    }
}
