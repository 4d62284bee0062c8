/*
 * Active is 0, so an unset state reads as Active.
 */
namespace Welnolin.Media
{
    public enum MediaDeviceState
    {
        Active,
        Disabled,
        NotPresent,
        UnPlugged,
        Error,
        Ended,

        Activated = Active,
        Online = Active
    }
}
