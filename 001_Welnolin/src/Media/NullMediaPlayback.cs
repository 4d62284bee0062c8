/*
 * A play result that is already complete and always reports the Error state, carrying the
 * exception and async state it was built with. It cannot seek, has zero length and default
 * progress, and all its controls return false. Completion is synchronous, and waiters get the
 * shared NullWaitHandle instance.
 */
using System;
using System.Threading;

namespace Welnolin.Media
{
    using IO;
    using Threading;

    internal sealed class NullMediaPlayback : MediaPlayback
    {
        private readonly Exception m_Exception;
        private readonly Boolean   m_loop;
        private readonly Object    m_state;

        public Boolean CanSeek => false;

        public Exception Exception => m_Exception;

        public TimeSpan Length => TimeSpan.Zero;

        public Boolean LoopEnabled => m_loop;

        public StreamProgress Progress => default(StreamProgress);

        public MediaPlaybackState State => MediaPlaybackState.Error;

        public Object AsyncState => m_state;

        public WaitHandle AsyncWaitHandle => NullWaitHandle.Instance;

        public Boolean CompletedSynchronously => true;

        public Boolean IsCompleted => true;

        /// <summary>
        /// ex may be null, as when a capture play request creates this object. Exception then
        /// returns null even though the state is Error.
        /// </summary>
        public NullMediaPlayback(Exception ex, Object state, Boolean loop)
        {
            m_Exception = ex;
            m_state     = state;
            m_loop      = loop;
        }

        public bool Pause() { return false; }

        public bool Resume() { return false; }

        public Boolean Seek(Int64 position) { return false; }

        public bool Stop() { return false; }
    }
}
