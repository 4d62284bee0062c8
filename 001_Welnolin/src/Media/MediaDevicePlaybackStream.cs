/*
 * Playback-side device stream that is also a MediaStream, so frames can be written to it directly;
 * it also plays a Uri and takes a Decoder through SetDecoder.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

using Welnolin.IO;
using Welnolin.Media.Codecs;

namespace Welnolin.Media
{
    public interface MediaDevicePlaybackStream : MediaDeviceStream, INotifyPropertyChanged, MediaStream
    {
        /// <summary>
        /// Unlike the capture version, this method has no useDeviceStream parameter.
        /// </summary>
        Task<MediaPlayback> BeginPlayAsync(Uri sourceUri, bool loop, AsyncCallback callback, object state,
            CancellationToken cancellationToken = default(CancellationToken),
            IProgress<StreamProgress> progress = null,
            long initialPosition = 0);

        /// <summary>
        /// Both End methods take the IAsyncResult, such as the MediaPlayback returned by
        /// BeginPlayAsync.
        /// </summary>
        TimeSpan EndPlay(IAsyncResult ar);
        Task<TimeSpan> EndPlayAsync(IAsyncResult ar);

        [TODO("this is audio only")]
        void SetDecoder(Decoder decoder);
    }
}
