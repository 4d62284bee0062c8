namespace ModuleMainWindow.Voicemail
{
    /// <summary>
    /// Interface for the IRecordingContentContext
    /// </summary>
    public interface IRecordingContentContext
    {
        /// <summary>
        /// Gets the recording view model.
        /// </summary>
        RecordingBaseViewModel RecordingViewModel { get; }
    }
}
