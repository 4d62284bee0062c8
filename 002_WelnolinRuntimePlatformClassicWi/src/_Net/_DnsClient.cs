/*
 * Resolves DNS SRV records through the Win32 DnsQuery API and turns each one into a
 * TransportAddress of target host and port. QuerySRVRecords checks its three parts, joins them
 * into one query name and passes a projection to the generic NativeQuery. NativeQuery pins the
 * name, runs the query, walks the native linked list of records and keeps those of the requested
 * type, then frees the list. The query runs on the calling thread, so the returned task is already
 * completed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Welnolin.Net;
using Welnolin.Runtime.Platform.Common._Net;
using static Welnolin.Runtime.Platform.ClassicWindowsDesktop.Win32SDK;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Net
{
    internal sealed class _DnsClient : Welnolin.Runtime.Platform.Common._Net._DnsClient
    {
        public _DnsClient(RuntimeObjectArgs args) : base(args) { }

        public unsafe override Task<IReadOnlyList<TransportAddress>> QuerySRVRecords
        (string service, string protocol, string domain, CancellationToken cancellationToken = default) {
            service.NotNullOrEmpty(nameof(service));
            protocol.NotNullOrEmpty(nameof(protocol));
            domain.NotNullOrEmpty(nameof(domain));

            var log = p_Log;

            if (log.IsVerboseEnabled) log.Verbose($"QuerySRVRecords({service}, {protocol}, {domain}, {cancellationToken})");

            // The parts are joined with dots in the given order, so "a", "b" and "c" become the
            // query name "a.b.c".
            var name = service + "." + protocol + "." + domain;
            if (log.IsDebugEnabled) log.Debug("name: " + name);
            // The projection copies pNameTarget into a managed string while the native list still
            // exists, so the results stay valid after NativeQuery frees the list.
            return Task.FromResult(NativeQuery<TransportAddress>(name, (UInt16)DNS_TYPE.SRV, (DNS_RECORD r) => new TransportAddress
            (new string(r.Srv.pNameTarget), (int)r.Srv.wPort)));
        }

        private unsafe IReadOnlyList<T> NativeQuery<T>(string name, UInt16 wType, Func<DNS_RECORD, T> func) {
            DNS_RECORD* ppQueryResults = null;
            fixed (char* ptr = name) {
                var status = DnsQuery(ptr, wType, (int)DNS_QUERY_OPTIONS.DNS_QUERY_STANDARD, null, &ppQueryResults, null);
                // A nonzero status means the query failed, and the caller gets the shared empty
                // list instead of an exception.
                if (status != 0) {
                    p_Log.Info($"DnsQuery: error={GetLastError()}");
                    return Empty<T>.ReadOnlyList;
                }
            }

            if (ppQueryResults == null) return Empty<T>.ReadOnlyList;
            // The finally block frees the whole record list deeply even when the projection throws
            // part way through the walk.
            try {
                var list = new List<T>();

                DNS_RECORD* a = ppQueryResults;
                do {
                    // The answer list can hold records of other types, so those records are
                    // skipped rather than passed to the projection.
                    if (a->wType == wType) list.Add(func(*a));
                    a = a->pNext;
                } while (a != null);

                return list;
            } finally {
                DnsRecordListFree(ppQueryResults, (int)DNS_RRSET.DnsFreeRecordListDeep);
            }
        }
    }
}
