/*
 * Voicemail service contract: a read-only list of IVoicemail messages and a new-message count,
 * five events for load, add, remove, status change and clear, synchronous add and delete, and
 * asynchronous load, fetch, delete, archive, unarchive and forward members that return tasks of
 * result types from Results.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Welnolin.LanbeNo.DataObjects.Classes;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Infrastructure.Results;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Holds the voicemail list and reports changes through the events below. As an
    /// ILanbeNoService it is also disposable, enablable and startable.
    /// </summary>
    public interface IVoicemailService : ILanbeNoService
    {
        event EventHandler                                                                  MessagesLoaded;
        event EventHandler<VoicemailAddedEventArgs>                                         MessageAdded;
        event EventHandler<VoicemailRemovedEventArgs>                                       MessageRemoved;
        event EventHandler<VoicemailStatusChangedEventArgs>                                 MessageStatusChanged;
        event EventHandler<VoicemailsClearedEventArgs>                                      MessagesCleared;

        IReadOnlyList<IVoicemail> Messages { get; }

        int NewMessagesCount { get; }

        /// <summary>
        /// AddMessage takes a full MessageDataObject, while DeleteMessage identifies the message
        /// only by its string object id; both return bool.
        /// </summary>
        bool AddMessage(MessageDataObject message);

        bool DeleteMessage(string objectId);

        Task<bool> LoadMessagesAsync();

        /// <summary>
        /// All WithIdAsync members key on the same string object id; forwarding is the only one
        /// that also needs a destination string.
        /// </summary>
        Task<AudioDownloadResult> FetchMessageWithIdAsync(string objectId);

        Task<AudioDeleteResult> DeleteMessageWithIdAsync(string objectId);

        Task<AudioSetStatusResult> ArchiveMessageWithIdAsync(string objectId);

        Task<AudioSetStatusResult> UnArchiveMessageWithIdAsync(string objectId);

        Task<AudioForwardResult> ForwardMessageWithIdAsync(string objectId, string destination);
    }
}
