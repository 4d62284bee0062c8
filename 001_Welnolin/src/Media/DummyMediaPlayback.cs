/*
 * Playback object with no media behind it: it reports zero length, no progress, no seeking and no
 * error, and keeps only a small state machine driven by Pause, Resume and Stop. It also acts as
 * its own IAsyncResult, reporting synchronous completion and handing back the caller's state
 * object.
 */
using Welnolin.IO;
using Welnolin.Threading;
using System;
using System.Threading;

namespace Welnolin.Media
{
    /// <summary>
    /// Represents an empty or stopped stream.
    /// </summary>
    public class DummyMediaPlayback : MediaPlayback, IAsyncResult
    {
        public object AsyncState
        {
            get
            {
                return m_asyncState;
            }
        }

        public WaitHandle AsyncWaitHandle
        {
            get
            {
                return NullWaitHandle.Instance;
            }
        }

        public bool CanSeek
        {
            get
            {
                return false;
            }
        }
        public bool CompletedSynchronously
        {
            get
            {
                return true;
            }
        }

        public Exception Exception
        {
            get
            {
                return null;
            }
        }

        public bool IsCompleted
        {
            get
            {
                // Both end states count as completed, so a playback ended through Stop reports
                // IsCompleted, while CompletedSynchronously stays true in every state.
                return m_state == MediaPlaybackState.Completed || m_state == MediaPlaybackState.Error;
            }
        }

        public TimeSpan Length
        {
            get
            {
                return default(TimeSpan);
            }
        }

        public bool LoopEnabled
        {
            get
            {
                return m_loop;
            }
        }

        public StreamProgress Progress
        {
            get
            {
                return default(StreamProgress);
            }
        }

        public MediaPlaybackState State
        {
            get
            {
                return m_state;
            }
        }

        public DummyMediaPlayback(bool loop, object state)
        {
            m_loop = loop;
            m_asyncState = state;
        }

        public bool Pause()
        {
            // Only Playing can be paused; any other state, including the initial default value of
            // m_state, is left unchanged and false is returned.
            if(m_state == MediaPlaybackState.Playing)
            {
                m_state = MediaPlaybackState.Paused;
                return true;
            }
            return false;
        }

        public bool Resume()
        {
            if(m_state == MediaPlaybackState.Paused)
            {
                m_state = MediaPlaybackState.Playing;
                return true;
            }
            return false;
        }

        public bool Seek(long position)
        {
            return false;
        }

        public bool Stop()
        {
            // Ends an active or paused playback by moving it to Completed; calling it again
            // returns false because Completed matches neither branch.
            if(m_state == MediaPlaybackState.Paused || m_state == MediaPlaybackState.Playing)
            {
                m_state = MediaPlaybackState.Completed;
                return true;
            }
            return false;
        }

        private readonly object m_asyncState;
        private readonly bool m_loop;
        /// <summary>
        /// Starts at the enum's default value; only Pause, Resume and Stop change it.
        /// </summary>
        private MediaPlaybackState m_state;
    }
}
