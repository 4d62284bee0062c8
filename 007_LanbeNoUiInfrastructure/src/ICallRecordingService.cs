/*
 * Manages stored call recordings as an enablable, startable service. Loading is asynchronous and
 * reports success as a bool, with MessagesLoaded as the matching event, while fetch, delete,
 * archive, unarchive and forward each address one recording by object ID and return a typed
 * result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using LanbeNo.Ui.Infrastructure.Results;

namespace LanbeNo.Ui.Infrastructure
{
    public interface ICallRecordingService : ILanbeNoService, IDisposable, INotifyPropertyChanged, IEnablable, IStartable
    {
        event EventHandler<EventArgs> MessagesLoaded;

        IEnumerable<ICallRecording> CallRecordings { get; }

        Task<bool> LoadMessagesAsync();

        Task<AudioDownloadResult> FetchMessageWithIdAsync(string objectId);

        Task<AudioDeleteResult> DeleteMessageWithIdAsync(string objectId);

        Task<AudioSetStatusResult> ArchiveMessageWithIdAsync(string objectId);

        Task<AudioSetStatusResult> UnArchiveMessageWithIdAsync(string objectId);

        Task<AudioForwardResult> ForwardMessageWithIdAsync(string objectId, string destination);
    }
}
