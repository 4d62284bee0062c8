/*
 * Async DNS lookups: address records come back as strings and SRV records as TransportAddress
 * lists, and both accept cancellation.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Welnolin.Net
{
    public interface DnsClient
    {
        Task<IReadOnlyList<string>> QueryIPRecords(string domain, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// The SRV lookup takes service, protocol and domain as separate strings.
        /// </summary>
        Task<IReadOnlyList<TransportAddress>> QuerySRVRecords(string service, string protocol, string domain,
            CancellationToken cancellationToken = default(CancellationToken));
    }
}
