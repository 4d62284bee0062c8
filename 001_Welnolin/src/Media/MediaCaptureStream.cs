/*
 * Capture-side device stream that accepts an Encoder and a receiving MediaStream, can play a Uri
 * or a Stream, and can be muted, reporting changes through INotifyPropertyChanged.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

using Welnolin.IO;
using Welnolin.Media.Codecs;

namespace Welnolin.Media
{
    public interface MediaCaptureStream : MediaDeviceStream, INotifyPropertyChanged
    {
        /// <summary>
        /// The returned MediaPlayback is itself an IAsyncResult, so it is what EndPlayAsync takes
        /// back.
        /// </summary>
        Task<MediaPlayback> BeginPlayAsync(Uri sourceUri, bool loop, AsyncCallback callback, object state,
            CancellationToken cancellationToken = default(CancellationToken),
            IProgress<StreamProgress> progress = null,
            long initialPosition = 0, bool useDeviceStream = true);

        bool IsMuted { get; }
        bool Mute();

        Task<TimeSpan> EndPlayAsync(IAsyncResult ar);

        void SetEncoder(Encoder encoder);
        /// <summary>
        /// A MediaDevicePlaybackStream is a MediaStream too, so it fits here.
        /// </summary>
        void SetReceiverStream(MediaStream stream);

        bool SetSourceStream(System.IO.Stream stream, bool loop);
        bool SilenceSuppression { get; set; }

        bool Unmute();
    }
}
