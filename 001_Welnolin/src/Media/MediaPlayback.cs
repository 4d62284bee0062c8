/*
 * An IAsyncResult for one playback that also reports length, progress, state and any exception,
 * and offers Pause, Resume, Seek and Stop.
 */
using System;

using Welnolin.IO;

namespace Welnolin.Media
{
    public interface MediaPlayback : IAsyncResult
    {
        bool CanSeek { get; }

        Exception Exception { get; }

        TimeSpan Length { get; }
        bool LoopEnabled { get; }
        StreamProgress Progress { get; }
        MediaPlaybackState State { get; }

        bool Pause();
        bool Resume();
        bool Seek(long position);
        bool Stop();
    }
}
