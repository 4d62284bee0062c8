/*
 * TCP is 0, so it is the default, and UDP is 1.
 */
namespace Welnolin.Net
{
    public enum Transport
    {
        TCP,
        UDP
    }
}
