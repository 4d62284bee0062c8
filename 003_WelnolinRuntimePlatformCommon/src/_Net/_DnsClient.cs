/*
 * Resolves host names to address strings through the system resolver, and builds a service-record
 * query name that it only logs. Literal IP input is returned without a lookup. Resolver failures
 * are logged and turned into an empty result instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Welnolin.Net;

namespace Welnolin.Runtime.Platform.Common._Net
{
	internal class _DnsClient : RuntimeObject, DnsClient
	{
		public _DnsClient(RuntimeObjectArgs args)
			: base(args)
		{
		}

		public async Task<IReadOnlyList<string>> QueryIPRecords(string domain, CancellationToken cancellationToken = default(CancellationToken))
		{
			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose("QueryIPRecords(" + domain + ")");

			if (IPAddress.TryParse(domain, out IPAddress addr))
				return new string[] {domain};

			IPAddress[] addresses;

			try
			{
				addresses = await Dns.GetHostAddressesAsync(domain);
			}
			catch (Exception ex)
			{
				p_Log.Info("unable to query '" + domain + "': " + ex.Message);
				addresses = null;
			}

			// Cancellation is checked only after the lookup finishes, so a cancelled call still
			// waits for the resolver.
			cancellationToken.ThrowIfCancellationRequested();

			if (addresses == null || addresses.Length == 0)
			{
				if (p_Log.IsDebugEnabled)
					p_Log.Debug("QueryIPRecords: domain '" + domain + "' resulted in no addresses");
				return Welnolin.Empty<string>.Array;
			}

			if (p_Log.IsDebugEnabled)
				p_Log.Debug("QueryIPRecords: domain '" + domain + "' resulted in addresses: " + string.Join<IPAddress>(", ", addresses));

			List<string> result = new List<string>(addresses.Length);

			for (int i = 0, n = addresses.Length; i < n; i++)
			{
				result.Add(addresses[i].ToString());
			}

			return result;
		}

		public virtual Task<IReadOnlyList<TransportAddress>> QuerySRVRecords(string service, string protocol, string domain, CancellationToken cancellationToken = default(CancellationToken))
		{
			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose(string.Format("QuerySRVRecords({0}, {1}, {2}, {3})", service, protocol, domain, cancellationToken));

			// For service "_sip", protocol "_tcp" and domain "example.com" this gives
			// "_sip._tcp.example.com".
			string name = service + "." + protocol + "." + domain;

			if (p_Log.IsDebugEnabled)
				p_Log.Debug("name: " + name);

			return Task.FromResult<IReadOnlyList<TransportAddress>>(Welnolin.Empty<TransportAddress>.ReadOnlyList);
		}
	}
}
