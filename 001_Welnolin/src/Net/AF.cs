namespace Welnolin.Net
{
    /// <summary>
    /// Address family of a socket; Undefined is the zero value.
    /// </summary>
    public enum AF
    {
        Undefined,

        IPv4,
        IPv6,
    }
}
