namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// A voicemail message; the recording members carry all its data and actions.
    /// </summary>
    public interface IVoicemail : IRecording
    {
    }
}
