/*
 * Shared base of capture and playback device streams, exposing their PCMCodec.
 */
using System.ComponentModel;

namespace Welnolin.Media
{
    public interface MediaDeviceStream : INotifyPropertyChanged
    {
        [TODO("this is audio only")]
        PCMCodec Codec { get; }
    }
}
