namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Tells voicemail audio apart from call recordings.
    /// </summary>
    public enum CallRecordingType
    {
        Voicemail,
        Recording
    }
}
