using System;
using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Provides a strategy for keeping the client up to date
    /// </summary>
    public interface IUpdateService
    {
        /// <summary>
        /// Download state and progress are reported separately, so a listener that only wants
        /// progress need not watch the state.
        /// </summary>
        event EventHandler<DownloadStatusEventArgs> DownloadStateChanged;
        event EventHandler<DownloadProgressEventArgs> DownloadProgressChanged;

        DownloadStatus DownloadStatus { get; }

        double DownloadProgress { get; }

        /// <summary>
        /// Complete the update process
        /// </summary>
        /// <param name="reason"></param>
        /// <returns></returns>
        bool CompleteUpdate(UpdateReason reason);

        /// <summary>
        /// Starts the upgrade again after it failed.
        /// </summary>
        void RetryUpgrade();
    }
}
