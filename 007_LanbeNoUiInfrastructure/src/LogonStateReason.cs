/*
 * Tells whether a logon state change was normal or forced.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public enum LogonStateReason
    {
        Normal,
        Forced
    }
}
