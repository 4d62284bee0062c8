/*
 * There are two media classes; Audio is 0, so it is the default.
 */
namespace Welnolin.Media
{
    public enum MediaClass
    {
        Audio,
        Video
    }
}
