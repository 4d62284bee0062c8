/*
 * Undefined is 0, IPv4 is 1 and IPv6 is 2, and each value has two aliases.
 */
namespace Welnolin.Net
{
    public enum AF
    {
        Undefined,
        Unknown = Undefined,
        Unspecified = Undefined,

        IPv4,
        IPv6,
        INET = IPv4,
        INET6 = IPv6,
        IP4 = IPv4,
        IP6 = IPv6,
    }
}
