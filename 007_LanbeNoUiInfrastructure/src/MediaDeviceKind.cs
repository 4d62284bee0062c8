/*
 * Media device kinds; aliases share values, so Ringtone and AudioRinging equal AudioRinger (3) and
 * Speaker and Playback equal AudioPlayback (1), and ToString may return any alias.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public enum MediaDeviceKind
    {
        Unknown,
        AudioPlayback,
        AudioCapture,
        AudioRinger,
        VideoPlayback,
        VideoCapture,

        AudioNull,

        Headset,

        SpeakerPhone,

        AudioRinging = AudioRinger,

        Ringtone = AudioRinger,

        Capture = AudioCapture,

        Playback = AudioPlayback,

        Speaker = AudioPlayback
    }
}
