/*
 * Gives the placeholder device a fixed stream format: the shared 8000 Hz, 16-bit, one-channel PCM
 * codec instance.
 */
namespace Welnolin.Media
{
    using Auxiliary;
    using Codecs;
    using IO;
    using Threading;

    internal sealed partial class NullMediaDevice : MediaDeviceStream
    {
        PCMCodec MediaDeviceStream.Codec { get { return PCMCodec.L16_8000; } }
    }
}
