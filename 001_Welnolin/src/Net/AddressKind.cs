/*
 * Here IPv4 is 2 and IPv6 is 3, unlike AF's 1 and 2.
 */
namespace Welnolin.Net
{
    public enum AddressKind
    {
        Unknown,
        DNS,
        DnsName = DNS,
        Host = DNS,
        IPv4,
        IPv6
    }
}
