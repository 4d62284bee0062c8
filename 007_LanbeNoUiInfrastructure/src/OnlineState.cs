/*
 * Online states: offline, partially online or online.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public enum OnlineState
    {
        Offline,
        PartiallyOnline,
        Online
    }
}
