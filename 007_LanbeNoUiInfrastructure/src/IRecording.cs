/*
 * Declares a recorded message, such as a voicemail, with its title, status, timing, forwarding,
 * comment and transcript details. It has Can flags for the actions it offers and async delete,
 * archive, unarchive, download and forward operations. It also keeps a status history and raises
 * HistoryUpdated and Removed events.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Welnolin.LanbeNo.DataObjects.Classes;
using Welnolin.LanbeNo.Security;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Infrastructure.Results;

namespace LanbeNo.Ui.Infrastructure
{
    public interface IRecording : ILanbeNoObject, IDisposable
    {
        event EventHandler<HistoryUpdatedEventArgs> HistoryUpdated;

        event EventHandler<RemovedEventArgs> Removed;

        string Title { get; }
        string Subtitle { get; }

        /// <summary>
        /// Gets a flag indicating whether this recording was creared today.
        /// </summary>
        bool IsFromToday { get; }

        MessageStatus Status { get; }

        TimeSpan Duration { get; }

        DateTime DateCreated { get; }

        string DateCreatedText { get; }

        /// <summary>
        /// Nullable, so callers must handle a recording that has no listen time.
        /// </summary>
        DateTime? DateListened { get; }

        bool CanArchive { get; }

        bool CanMarkAsNew { get; }

        bool CanMarkAsOld { get; }

        bool CanForward { get; }

        bool CanDelete { get; }

        bool CanComment { get; }

        string Comment { get; set; }

        string ForwardedBy { get; }

        DateTime? ForwardedWhen { get; }

        string Transcript { get; }

        bool HaveTranscript { get; }

        string TranscriptCultureName { get; }

        /// <summary>
        /// Nullable, so callers must handle a null identity.
        /// </summary>
        EIDIdentity? Identity { get; }

        void MarkAsNew();

        void MarkAsOld();

        /// <summary>
        /// Must be called when a user has started listening to the voicemail. Otherwise the message will not
        /// be marked read.
        /// </summary>
        void SignalListened();

        void ForceRefresh();

        Task DeleteAsync();

        Task ArchiveAsync();

        Task UnarchiveAsync();

        Task<AudioDownloadResult> DownloadAsync();

        /// <summary>
        /// The target is typed as a plain object, so this signature does not fix which target types
        /// are accepted.
        /// </summary>
        Task ForwardAsync(object target);


        IList<IRecordingHistoryItem> History { get; }

        void SetRemoved();
    }
}
