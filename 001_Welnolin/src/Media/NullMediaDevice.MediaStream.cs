/*
 * Implements the capture side of the placeholder device. It is never muted, and mute, unmute and
 * the silence-suppression setter change nothing. Frames written or tested are reported as Dropped.
 * Play requests return a completed NullMediaPlayback in the Error state with no exception, unlike
 * the Completed result from the playback stream.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Welnolin.Media
{
    using IO;

    internal sealed partial class NullMediaDevice : MediaCaptureStream, MediaStream
    {
        bool MediaCaptureStream.IsMuted => false;

        bool MediaCaptureStream.SilenceSuppression { get { return false; } set { } }

        public bool Mute() { return false; }

        Task<MediaPlayback> MediaCaptureStream.BeginPlayAsync(Uri sourceUri, bool loop, AsyncCallback callback, object state, CancellationToken cancellationToken, IProgress<StreamProgress> progress, long initialPosition, bool useDeviceStream)
        {
            return Task.FromResult<MediaPlayback>(new NullMediaPlayback(null, state, loop));
        }

        Task<TimeSpan> MediaCaptureStream.EndPlayAsync(IAsyncResult ar) { return Task.FromResult(TimeSpan.Zero); }

        /// <summary>
        /// These setters reject null arguments and keep nothing. SetSourceStream also returns
        /// false.
        /// </summary>
        void MediaCaptureStream.SetEncoder(Welnolin.Media.Codecs.Encoder encoder)
        {
            Constraints.NotNull((object) encoder, "encoder");
        }

        void MediaCaptureStream.SetReceiverStream(MediaStream stream)
        {
            Constraints.NotNull((object) stream, "stream");
        }

        bool MediaCaptureStream.SetSourceStream(System.IO.Stream stream, bool loop)
        {
            Constraints.NotNull((object) stream, "stream");

            return false;
        }

        public bool Unmute() { return false; }

        MediaFrameResult MediaStream.Test(MediaFrame frame) { return MediaFrameResult.Dropped; }

        MediaFrameResult MediaStream.Write(MediaFrame frame) { return MediaFrameResult.Dropped; }
    }
}
