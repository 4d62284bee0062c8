using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Welnolin.LanbeNo.Schema;

namespace Welnolin.LanbeNo.Connections {

    /// <summary>
    /// Request/Response matching
    /// </summary>
    [TODO("recycle semaphores")]
    sealed class RequestHandler : IDisposable {

        /// <summary>
        /// Shared by every handler, so each access locks the queue itself. Semaphores only come
        /// back here from WaitObject.Dispose, and only when they were released.
        /// </summary>
        private static readonly Queue<SemaphoreSlim>    ms_SemaphorePool =
            new Queue<SemaphoreSlim>(20);

        //==      Public

        public void Dispose() {
            // Waiters are released outside the m_List lock. WaitObject.Dispose takes its semaphore
            // lock before m_List, and this keeps to that order.
            var waiting = new List<WaitObject>();

            //  Swap list prior to locking the waiting objects
            //  This ensures that pending semaphore releases for waiting
            //  objects complete before the waiting objects are released.
            lock (m_List) {
                waiting.AddRange(m_List.Values);
                m_List.Clear();
            }

            // A null response wakes each waiter, and Response then reads null.
            for (int i = 0, ni = waiting.Count; i < ni; ++i)
                waiting[i].SetResponse(null);

        }

        /// <summary>
        /// Returns null for an unknown id or one already removed, such as a reply that arrives
        /// after its waiter was disposed.
        /// </summary>
        public WaitObject    GetWaitObject(int id) {
            WaitObject   wait;
            bool    exists;
            lock (m_List)
                exists = m_List.TryGetValue(id, out wait);

            return exists ? wait : null;
        }

        /// <summary>
        /// Wakes every pending waiter with the same response, outside the m_List lock as Dispose
        /// does. Entries stay registered until each waiter disposes itself.
        /// </summary>
        public void SetWaitObjects(WPResponse response = null) {
            var waiting = new List<WaitObject>();
            lock (m_List)
                waiting.AddRange(m_List.Values);

            foreach (var wait in waiting)
                wait.SetResponse(response);
        }

        public WaitObject<TResponse>   RegisterWaitObject<TResponse>(WPRequest<TResponse> request)
            where TResponse : WPResponse {
            // Interlocked keeps ids unique across threads. The first id is 1.
            int id = System.Threading.Interlocked.Increment(ref m_idCounter);
            var wait = new WaitObject<TResponse>(this, id);
            lock (m_List)
                m_List.Add(id, wait);

            return wait;
        }

        private readonly Dictionary<int, WaitObject>  m_List =
            new Dictionary<int, WaitObject>();
        private int     m_idCounter;

        //-- WaitObject nested
        public abstract class WaitObject {

            //==      Properties

            public abstract Type ResponseType { get; }

            //==      Methods

            public abstract void SetResponse(WPResponse response);

        }

        /// <summary>
        /// One per outstanding request. Dispose removes it from the handler's table.
        /// </summary>
        public sealed class WaitObject<T> : WaitObject, IDisposable
            where T : WPResponse {

            //==      Constructors

            public WaitObject(RequestHandler handler, int id) {
                this.m_Handler = handler;
                this.Id = id;

                // The pool is static and shared between handlers, so it is locked here too.
                lock (RequestHandler.ms_SemaphorePool) {
                    if (RequestHandler.ms_SemaphorePool.Count > 0) {
                        this.m_Semaphore = RequestHandler.ms_SemaphorePool.Dequeue();
                    } else {
                        this.m_Semaphore = new SemaphoreSlim(0, 1);
                    }
                }
            }

            //==      Public

            public readonly int Id;

            public T Response { get { return m_Response; } }

            public override Type ResponseType { get { return typeof(T); } }

            /// <summary>
            /// Taking the semaphore lock first means a concurrent SetResponse has either finished
            /// or will see m_disposed and return.
            /// </summary>
            public void Dispose() {
                //  Ensure that pending release completes first
                var locked = this.m_Semaphore;
                lock (locked) {
                    this.m_disposed = true;
                    lock (this.m_Handler.m_List)
                        this.m_Handler.m_List.Remove(this.Id);
                }

                //  Note: there is a tiny chance that we drop the semaphore
                //  when it is pending release...
                if (this.m_released) {
                    // A response nobody waited for (long polling) leaves the count at one; it is
                    // taken back so the next user of the semaphore starts at zero.
                    this.m_Semaphore.Wait(0);
                    var pool = RequestHandler.ms_SemaphorePool;
                    lock (pool)
                        pool.Enqueue(this.m_Semaphore);
                }
            }

            /// <summary>
            /// A response that arrives after Dispose, or after an earlier response, is dropped. A
            /// response of another type (the error set on close) is carried over as its error in a T.
            /// </summary>
            public override void SetResponse(WPResponse response) {
                //  Wrapped in a lock because we want to release and check
                //  m_disposed without one switching the other...
                lock (this.m_Semaphore) {
                    if (this.m_disposed || this.m_released)
                        return;

                    if (response != null && !(response is T)) {
                        var error = response.Error;
                        response = (T)Activator.CreateInstance(typeof(T));
                        response.Error = error;
                    }
                    this.m_Response = (T)response;

                    try {
                        // The flag is set before Release, so a later Wait returns Success without
                        // blocking.
                        this.m_released = true;
                        this.m_Semaphore.Release();
                    } catch (ObjectDisposedException) {
                        //  Can happen when we are releasing
                        return;
                    }
                }
            }

            /// <summary>
            /// Cancellation is checked before disposal, and disposal before an already set
            /// response. If the semaphore is not released in time, Timeout is returned.
            /// </summary>
            public async Task<ErrorCode>    Wait(int timeoutMilliseconds, CancellationToken cancellationToken) {
                if (cancellationToken.IsCancellationRequested)
                    return ErrorCode.Cancelled;

                if (m_disposed)
                    return ErrorCode.Aborted;

                if (m_released)
                    return ErrorCode.Success;

                try {
                    if (await this.m_Semaphore.WaitAsync(timeoutMilliseconds, cancellationToken).SuppressContextFlow())
                        return ErrorCode.Success;
                } catch (OperationCanceledException) {
                    return ErrorCode.Cancelled;
                }

                return ErrorCode.Timeout;
            }

            //==      Private

            private readonly RequestHandler m_Handler;
            private readonly SemaphoreSlim  m_Semaphore;
            private T       m_Response;
            private bool    m_released;
            private bool    m_disposed;
        }
    }
}
