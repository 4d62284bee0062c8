/*
 * A user's primary function: call, transfer, none or supervisor.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public enum UserPrimaryFunction
    {
        Call,
        Transfer,

        None,

        Supervisor
    }
}
