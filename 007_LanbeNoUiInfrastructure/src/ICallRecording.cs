namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// A recorded call; the recording members carry all its data and actions.
    /// </summary>
    public interface ICallRecording : IRecording
    {
    }
}
