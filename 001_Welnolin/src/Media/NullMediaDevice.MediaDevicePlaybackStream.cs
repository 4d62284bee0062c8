/*
 * Implements the playback side of the placeholder device. A play request completes at once without
 * reading the source and returns a playback object that already reports Completed with zero
 * length. Apart from the null check on the URI, only loop and state are kept; cancellation,
 * progress and start position are ignored. The end calls report zero elapsed time. SetDecoder
 * checks its argument and keeps nothing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Welnolin.Media
{
    using Auxiliary;
    using IO;
    using Threading;

    internal sealed partial class NullMediaDevice : MediaDevicePlaybackStream
    {
        Task<MediaPlayback> MediaDevicePlaybackStream.BeginPlayAsync(Uri sourceUri, bool loop, AsyncCallback callback, object state, CancellationToken cancellationToken, IProgress<StreamProgress> progress, long initialPosition)
        {
            Constraints.NotNull((object) sourceUri, "sourceUri");

            var result = new _MediaPlayback(loop, state);

            if (callback != null)
            {
                // The callback runs on the thread pool, not inline. It may therefore fire before
                // or after the caller receives the returned task.
                Task.Run(()
                             => callback(result))
                                  .SuppressContextFlow()
                                  .Forget();
            }

            return Task.FromResult<MediaPlayback>(result);
        }

        TimeSpan MediaDevicePlaybackStream.EndPlay(IAsyncResult ar) { return TimeSpan.Zero; }

        Task<TimeSpan> MediaDevicePlaybackStream.EndPlayAsync(IAsyncResult ar)
        {
            return Task.FromResult(TimeSpan.Zero);
        }

        void MediaDevicePlaybackStream.SetDecoder(Welnolin.Media.Codecs.Decoder decoder)
        {
            Constraints.NotNull((object) decoder, "decoder");
        }

        /// <summary>
        /// A play result that is already finished. It completed synchronously, cannot seek, and
        /// every control call returns false.
        /// </summary>
        private sealed class _MediaPlayback : MediaPlayback
        {
            private readonly Boolean m_loop;
            private readonly Object m_state;

            public _MediaPlayback(Boolean loop, Object state)
            {
                m_loop = loop;
                m_state = state;
            }

            Boolean       MediaPlayback.CanSeek => false;
            Exception     MediaPlayback.Exception => null;

            Object IAsyncResult.AsyncState => m_state;
            /// <summary>
            /// Waiters get the shared NullWaitHandle instance rather than a new handle for each
            /// playback.
            /// </summary>
            WaitHandle IAsyncResult.AsyncWaitHandle => NullWaitHandle.Instance;

            Boolean IAsyncResult.CompletedSynchronously => true;
            Boolean IAsyncResult.IsCompleted => true;

            TimeSpan      MediaPlayback.Length => TimeSpan.Zero;
            Boolean       MediaPlayback.LoopEnabled => m_loop;

            StreamProgress MediaPlayback.Progress => default(StreamProgress);

            MediaPlaybackState MediaPlayback.State => MediaPlaybackState.Completed;

            Boolean MediaPlayback.Pause() { return false; }

            Boolean MediaPlayback.Resume() { return false; }

            Boolean MediaPlayback.Seek(Int64 position) { return false; }

            Boolean MediaPlayback.Stop() { return false; }
        }
    }
}
