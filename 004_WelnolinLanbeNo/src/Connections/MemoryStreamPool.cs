/*
 * Pools MemoryStream instances. Aquire takes a queued stream or creates a new one, and Release
 * queues a stream for reuse; both lock the queue. Dispose disposes every stream still queued.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Welnolin.LanbeNo.Connections {

    sealed class MemoryStreamPool : IDisposable {

        private readonly Queue<MemoryStream>    m_Queue =
            new Queue<MemoryStream>();

        //==      Public

        public void Dispose() {
            while (m_Queue.Count > 0)
                m_Queue.Dequeue().Dispose();
        }

        public MemoryStream     Aquire() {
            lock (m_Queue) {
                if (m_Queue.Count > 0)
                    return m_Queue.Dequeue();
                else
                    return new MemoryStream();
            }
        }

        /// <summary>
        /// The stream is queued as is; its position and length are not reset, so the next Aquire
        /// gets it in that state.
        /// </summary>
        public void     Release(MemoryStream stream) {
            lock (m_Queue)
                m_Queue.Enqueue(stream);
        }

    }
}
