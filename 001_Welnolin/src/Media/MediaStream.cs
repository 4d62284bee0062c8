/*
 * Frame sink: Write and Test both take a frame and report a MediaFrameResult.
 */
using System;

namespace Welnolin.Media
{
    public interface MediaStream : IDisposable
    {
        MediaFrameResult Write(MediaFrame frame);
        MediaFrameResult Test(MediaFrame frame);
    }
}
