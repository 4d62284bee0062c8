/*
 * The only member is the read-only Enabled flag.
 */
namespace Welnolin.Net
{
    public interface FirewallManager
    {
        bool Enabled { get; }

    }
}
