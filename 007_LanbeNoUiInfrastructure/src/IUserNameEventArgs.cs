/*
 * Event data with a settable user name string.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public interface IUserNameEventArgs
    {
        string UserName { get; set; }
    }
}
