/*
 * Fetches a Uri asynchronously into a WebResult, with optional progress and cancellation; one
 * overload takes parameter pairs and is marked Obsolete, the other takes WebReaderOptions.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Welnolin.Web
{
    using Welnolin.IO;

    [TODO("accepted media types; accepted languages? parameters for request")]
    public interface WebReader : IDisposable
    {
        [Obsolete("use ReadAsync with WebReaderOptions instead")]
        Task<WebResult> ReadAsync(Uri uri, IEnumerable<KeyValuePair<string, string>> parameters = null, IProgress<StreamProgress> progress = null,
            CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// progress defaults to null and cancellationToken to none, as in the other overload.
        /// </summary>
        Task<WebResult> ReadAsync(Uri uri, WebReaderOptions options, IProgress<StreamProgress> progress = null,
            CancellationToken cancellationToken = default(CancellationToken));
    }
}
