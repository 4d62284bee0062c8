/*
 * Seven kinds run from AudioPlayback 0 to Loopback 6; the aliases reuse values, so Microphone ==
 * Capture == AudioCapture == 1.
 */
namespace Welnolin.Media
{
    public enum MediaDeviceKind
    {
        AudioPlayback,
        AudioCapture,
        VideoPlayback,
        VideoCapture,
        AudioRinging,
        AudioNull,
        Loopback,

        Capture = AudioCapture,
        Microphone = AudioCapture,
        Playback = AudioPlayback,
        Render = AudioPlayback,
        Speaker = AudioPlayback
    }
}
