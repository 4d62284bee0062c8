/*
 * Console is 0 and so is the enum default, though GetDefaultMediaDevice defaults to
 * Communications.
 */
namespace Welnolin.Media
{
    public enum MediaDeviceRole
    {
        Console,
        Multimedia,
        Communications
    }
}
