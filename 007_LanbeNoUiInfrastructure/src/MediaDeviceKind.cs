namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Unknown is the zero member, so an unset kind reads as Unknown.
    /// </summary>
    public enum MediaDeviceKind
    {
        Unknown,
        AudioPlayback,
        AudioCapture,
        AudioRinger,
        VideoPlayback,
        VideoCapture
    }
}
