/*
 * It has a single member, Undefined, equal to 0.
 */
namespace Welnolin.Net
{
    public enum UdpSocketOption
    {
        Undefined
    }
}
