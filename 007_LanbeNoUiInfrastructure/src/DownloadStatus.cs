namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Different kind of statuses for Downloads objects
    /// </summary>
    public enum DownloadStatus
    {
        /// <summary>
        /// Status corresponding to no download
        /// </summary>
        Idle,

        /// <summary>
        /// Values are implicit, so this is 1, and inserting or reordering members here shifts the
        /// numeric value of every member after it.
        /// </summary>
        IdleAvailable,

        /// <summary>
        /// Status corresponding to an asynchronous downloading operation
        /// </summary>
        Downloading,

        /// <summary>
        /// Status corresponding to a download completed
        /// </summary>
        DownloadCompleted,

        /// <summary>
        /// Status corresponding to a failed download
        /// </summary>
        DownloadFailed,

        /// <summary>
        /// Status corresponding to an asynchronous installing operation
        /// </summary>
        Installing,

        /// <summary>
        /// Status corresponding to a failed update and installation
        /// </summary>
        Failed,

        PackageComplete,

        RetryableFail,

        Aborted
    }

}
