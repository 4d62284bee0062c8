/*
 * Sends data searches so that concurrent callers whose arguments give the same key share one
 * request. SearchAsync computes the key with GetKey. Then, under m_lock, it either returns early
 * from the negative cache, joins an existing ActiveSearch as a waiter, or registers a new
 * ActiveSearch as its owner. The owner sends the request, records a negative-cache entry when the
 * outcome calls for it, removes the key and disposes the ActiveSearch, which releases every waiter
 * to read the stored result.
 */
using System;
using JetBrains.Annotations;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Welnolin.Threading;
using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.Schema.Core;
using SchemaDataSearchRequest = Welnolin.LanbeNo.Schema.Core.DataSearchRequest;
using SchemaDataSearchResponse = Welnolin.LanbeNo.Schema.Core.DataSearchResponse;

namespace Welnolin.LanbeNo.Core
{
    [TODO("maintenance (cleaning out old NCache entries")]
    internal sealed class SearchBroker
    {
        /// <summary>
        /// 10 * 1000 ms, so a negative-cache entry blocks its key for ten seconds.
        /// </summary>
        private const int NCacheTTLMilliseconds = 10 * 1000;
        private readonly WPContext m_Context;
        private readonly LogWriter m_Log;
        private readonly IDictionary<long, ActiveSearch> m_ActiveRequests = new Dictionary<long, ActiveSearch>();
        private readonly object m_lock = new object();
        /// <summary>
        /// Maps a key to the UTC time until which a repeat search returns at once; like
        /// m_ActiveRequests, it is only touched under m_lock.
        /// </summary>
        private readonly IDictionary<long, DateTime> m_NCache = new Dictionary<long, DateTime>();

        public SearchBroker([NotNull] LogWriter log, [NotNull] WPContext cx)
        {
            Constraints.NotNull(log, nameof(log));
            Constraints.NotNull(cx, nameof(cx));

            m_Log = log;
            m_Context = cx;
        }

        public async Task<WPOutput<SearchResult>> SearchAsync([NotNull] SearchArgs args, CancellationToken cancellationToken)
        {
            Constraints.NotNull(args, nameof(args));

            if (m_Log.IsVerboseEnabled)
                m_Log.Verbose($"SearchAsync({args})");
            var key = GetKey(args);
            if (m_Log.IsVerboseEnabled)
                m_Log.Verbose("  key=" + key);

            ActiveSearch broker;
            bool owner;
            // One lock covers the cache check, the lookup and the registration, so two callers
            // with the same key cannot both become owner.
            lock (m_lock)
            {
                if (m_NCache.TryGetValue(key, out var expiresUtc) && DateTime.UtcNow < expiresUtc)
                {
                    if (m_Log.IsVerboseEnabled)
                        m_Log.Verbose($"NCACHE hit: {args}");
                    // A live entry answers with the same code that created it, and no request is
                    // sent.
                    return new WPOutput<SearchResult>(ErrorCode.NegativeCacheMiss, "NCache hit", null);
                }
                if (m_ActiveRequests.TryGetValue(key, out broker))
                {
                    owner = false;
                }
                else
                {
                    owner = true;
                    m_ActiveRequests.Add(key, broker = new ActiveSearch(args));
                }
            }
            // A waiter's token only ends that caller's own wait, not the shared request.
            if (!owner)
            {
                return await broker.WaitAsync(cancellationToken).SuppressContextFlow();
            }

            // Dispose runs after the finally block, so the key is already gone from
            // m_ActiveRequests before waiters are released; a caller arriving in between starts a
            // new request.
            using (broker)
            {
                WPOutput<SearchResult> result = default;
                try
                {
                    // If SendAsync throws, result stays default and waiters return the
                    // ActiveSearch's unset result.
                    return result = await broker.SendAsync(m_Context).SuppressContextFlow();
                }
                finally
                {
                    lock (m_lock)
                    {
                        // Only a NegativeCacheMiss outcome is cached, for ten seconds from now.
                        if (result.Result.Code == ErrorCode.NegativeCacheMiss)
                            m_NCache[key] = DateTime.UtcNow.AddMilliseconds(NCacheTTLMilliseconds);
                        m_ActiveRequests.Remove(key);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a 64-bit key from hashes, so distinct arguments can map to the same key. Text
        /// fills the high 32 bits and phone number the low 32 bits; the classes and the excluded
        /// data objects are XORed in. An empty string contributes nothing, so null and "" give
        /// the same key.
        /// </summary>
        private static long GetKey(SearchArgs args)
        {
            long key = 0;

            if (!String.IsNullOrEmpty(args.Text))
                key |= (long)args.Text.GetHashCode() << 32;
            if (!String.IsNullOrEmpty(args.PhoneNumber))
                key |= (long)(uint)args.PhoneNumber.GetHashCode();
            // Paging is part of the key: MaxRows goes into the high half and Offset into the low
            // half, so Offset 20 XORs 0x14 into the low bits.
            key ^= (long)args.MaxRows << 32;
            key ^= (long)args.Offset;
            if (args.ExactPhoneNumberMatch)
                key ^= Int64.MaxValue;
            if (args.Classes != null)
            {
                for (int i = 0, n = args.Classes.Count; i < n; i++)
                {
                    var @class = args.Classes[i];
                    // XOR ignores order, so the same classes in any order give one key, and a
                    // class listed twice cancels itself out; the int shift is sign-extended when
                    // widened to long.
                    if (!String.IsNullOrEmpty(@class))
                        key ^= (@class.GetHashCode() << 16);
                }
            }
            var exclude = args.GetExcludeDataObjectsArray();
            if (exclude != null)
            {
                for (int i = 0, n = exclude.Length; i < n; i++)
                {
                    if (!String.IsNullOrEmpty(exclude[i]))
                        key ^= ((long)(uint)exclude[i].GetHashCode() << 8);
                }
            }
            return key;
        }

        /// <summary>
        /// m_Args also serves as the lock object for m_completed and m_WaitList.
        /// </summary>
        private sealed class ActiveSearch : IDisposable
        {
            private readonly SearchArgs m_Args;
            private List<AsyncLock2> m_WaitList;
            private bool m_completed;
            private WPOutput<SearchResult> m_result;

            public ActiveSearch(SearchArgs args)
            {
                m_Args = args;
            }

            public void Dispose()
            {
                // Exiting under the lock keeps WaitAsync from adding a lock after the list has
                // been walked.
                lock (m_Args)
                {
                    m_completed = true;
                    if (m_WaitList == null)
                        return;
                    for (int i = 0, n = m_WaitList.Count; i < n; i++)
                        using (var wait = m_WaitList[i])
                            wait.Exit();
                }
            }
            public async Task<WPOutput<SearchResult>> SendAsync(WPContext cx)
            {
                var request = m_Args.CreateRequest(default(DataObjectContext));
                // The request runs with CancellationToken.None, so no caller's token can stop it
                // for the others.
                var sr = await cx.Connection.SendAsync<SchemaDataSearchResponse>(this, request, CancellationToken.None, nameof(SendAsync)).SuppressContextFlow();
                // m_result is set before the owner disposes this instance, so released waiters
                // read it.
                return m_result = sr.Result ? new WPOutput<SearchResult>(new SearchResult(cx, sr.Response)) : new WPOutput<SearchResult>(sr.Result);
            }
            public async Task<WPOutput<SearchResult>> WaitAsync(CancellationToken cancellationToken)
            {
                AsyncLock2 @lock;
                lock (m_Args)
                {
                    // After Dispose a new waiter gets the result at once; otherwise its lock would
                    // join a list already walked and never be exited.
                    if (m_completed)
                        return m_result;
                    (m_WaitList ?? (m_WaitList = new List<AsyncLock2>())).Add(@lock = new AsyncLock2(false));
                }
                await @lock.EnterAsync(cancellationToken).SuppressContextFlow();
                return m_result;
            }
        }
    }
}
