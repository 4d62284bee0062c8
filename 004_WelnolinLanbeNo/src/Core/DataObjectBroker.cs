/*
 * Merges concurrent data object queries so that callers asking for the same class, id and point of
 * view share one server round trip. QueryAsync folds those three values into a long key and looks
 * it up in m_ActiveRequests under a lock. The first caller becomes the owner: it registers an
 * ActiveResolve, sends the query through it, then removes the key and disposes the ActiveResolve.
 * Later callers with the same key wait on that ActiveResolve and get the owner's stored result.
 */
namespace Welnolin.LanbeNo.Core
{
    using DataObjects;
    using Schema.Core;
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using Threading;
    using PCL = Welnolin.Threading;

    internal sealed class DataObjectBroker
    {
        public DataObjectBroker(LogWriter log, WPContext cx)
        {
            Constraints.NotNull(log, "log");
            Constraints.NotNull(cx, "cx");

            m_Log = log;
            m_Context = cx;
        }

        public async Task<WPOutput<IReadOnlyList<DataObject>>> QueryAsync(
            string @class, string id, DataObjectContext cx, CancellationToken cancellationToken)
        {
            var key = GetKey(@class, id, cx.PointOfView);

            // Checks if a request is already in progress
            ActiveResolve request;
            bool requestOwner;
            lock (m_ActiveRequests)
            {
                if (!m_ActiveRequests.TryGetValue(key, out request))
                {
                    m_ActiveRequests.Add(key, request = new ActiveResolve());
                    requestOwner = true;
                }
                else
                {
                    requestOwner = false;
                }
            }

            if (!requestOwner)
            {
                // Waiting callers get the owner's result. The cancellation token reaches only this
                // wait, so it can end a waiter's wait but never the owner's query.
                return await request.WaitAsync(cancellationToken).SuppressContextFlow();
            }

            try
            {
                return await request.ResolveAsync(m_Context, @class, id, cx).SuppressContextFlow();
            }
            finally
            {
                if (requestOwner)
                {
                    // The key is removed before Dispose, so a caller arriving after this point
                    // starts a new query instead of joining one that has already finished.
                    lock (m_ActiveRequests)
                    {
                        m_ActiveRequests.Remove(key);
                    }
                }

                // Runs whether ResolveAsync returned or threw; it marks the request complete and
                // calls Exit on every lock that WaitAsync handed out.
                request.Dispose();
            }
        }

        /// <summary>
        /// Packs the class hash into the upper 32 bits and the id hash into the lower 32, and a
        /// null or empty id leaves the lower half zero. The uint casts stop a negative hash from
        /// sign-extending over the upper half. Example: a class hash of 0x00000001 and an id hash
        /// of 0x00000002 give 0x0000000100000002.
        /// </summary>
        private static long GetKey(string @class, string id)
        {
            long key = 0;
            key |= (uint)@class.GetHashCode();
            key <<= 32;
            if (!string.IsNullOrEmpty(id))
            {
                key |= (uint)id.GetHashCode();
            }

            return key;
        }

        /// <summary>
        /// Mixes in the point of view by multiplying the base key by 397 with wraparound and
        /// XOR-ing the point of view's own key. Without a point of view the base key is returned
        /// unchanged, so one object seen from two points of view gets two keys.
        /// </summary>
        private static long GetKey(string @class, string id, DataObjectReference pointOfView)
        {
            long key = GetKey(@class, id);
            if (pointOfView == null)
            {
                return key;
            }
            else
            {
                long povKey = GetKey(pointOfView.ObjectClass, pointOfView.ObjectId);
                return unchecked(key * 397) ^ povKey;
            }
        }

        private readonly WPContext m_Context;
        private readonly LogWriter m_Log;
        private readonly IDictionary<long, ActiveResolve> m_ActiveRequests = new Dictionary<long, ActiveResolve>();

        /// <summary>
        /// State of one query in progress: ResolveAsync stores m_result, WaitAsync returns it at
        /// once after completion or queues a lock to await, and Dispose sets m_completed and exits
        /// the queued locks; m_completed and m_WaitList are guarded by lock(this).
        /// </summary>
        private sealed class ActiveResolve : IDisposable
        {
            public void Dispose()
            {
                lock (this)
                {
                    m_completed = true;
                    if (m_WaitList != null)
                    {
                        for (int index = 0, count = m_WaitList.Count; index < count; index++)
                        {
                            using (var wait = m_WaitList[index])
                            {
                                wait.Exit();
                            }
                        }
                    }
                }
            }

            public async Task<WPOutput<IReadOnlyList<DataObject>>> ResolveAsync(
                WPContext cx, string @class, string id, DataObjectContext _cx)
            {
                var request = new DataObjectQueryRequest()
                {
                    Queries = new[]
                    {
                        new DataObjectQuery(@class, id, null)
                    },
                    PointOfView = _cx.PointOfViewString,
                };
                var sResponse = await cx.Connection.SendAsync<DataObjectQueryResponse>(this, request)
                    .SuppressContextFlow();
                if (sResponse.Result)
                {
                    var result = sResponse.Response.Result;
                    if (result == null || result.Length == 0)
                    {
                        // A successful reply with no result entries becomes an UnexpectedResult
                        // error, not an empty list.
                        m_result = new WPOutput<IReadOnlyList<DataObject>>(ErrorCode.UnexpectedResult, "Success with not a single object");
                    }
                    else
                    {
                        var objs = result[0].CreateDataObjects(cx, _cx);
                        m_result = new WPOutput<IReadOnlyList<DataObject>>(objs);
                    }
                }
                else
                {
                    m_result = new WPOutput<IReadOnlyList<DataObject>>(sResponse.Result);
                }

                // Also kept in m_result so waiters released by Dispose read the same value.
                return m_result;
            }

            public async Task<WPOutput<IReadOnlyList<DataObject>>> WaitAsync(CancellationToken cancellationToken)
            {
                PCL.AsyncLock2 lockObject;
                lock (this)
                {
                    if (m_completed)
                    {
                        return m_result;
                    }

                    (m_WaitList ?? (m_WaitList = new List<PCL.AsyncLock2>()))
                        .Add(lockObject = new PCL.AsyncLock2(false));
                }
                await lockObject.EnterAsync(cancellationToken).SuppressContextFlow();
                return m_result;
            }

            private bool m_completed;
            private WPOutput<IReadOnlyList<DataObject>> m_result;
            private IList<PCL.AsyncLock2> m_WaitList;
        }
    }
}
