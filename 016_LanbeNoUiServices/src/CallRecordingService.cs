/*
 * Keeps an in-memory list of call recordings built from server data objects, and offers download,
 * archive, unarchive, forward and delete by object id. LoadMessagesAsync fills the list when the
 * service starts by replacing its contents with a fresh query. After that, handlers attached
 * through RegisterDataObjectMonitor apply created, updated and deleted notifications one at a
 * time. Most reads and writes take a lock on the list itself, and lookups usually copy it with
 * ToArray and search the copy outside the lock. Logging off, stopping and disposing all clear and
 * dispose the entries, and MessagesLoaded tells listeners when the set of entries has changed.
 */
using Welnolin.LanbeNo;
using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.DataObjects.Classes;
using Welnolin.LanbeNo.Monitoring;
using Welnolin.Web;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Welnolin;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Infrastructure.Results;
using LanbeNo.Ui.Services.Extensions;
using VoicemailForwardedNotice = LanbeNo.Ui.Infrastructure.Properties.Resources;


namespace LanbeNo.Ui.Services
{
    /// <summary>
    /// TParent is only the owner's type. Client context events are subscribed only when the owner
    /// is an identity user, but Dispose unsubscribes them in every case.
    /// </summary>
    public sealed class CallRecordingService<TParent> : ServiceBase<TParent>, ICallRecordingService where TParent: class
    {
        /// <summary>
        /// Both the load path and the add path keep this list in descending DateCreated order. It
        /// is also the object every lock in this class synchronizes on.
        /// </summary>
        private readonly List<ICallRecording> _callRecordings = new List<ICallRecording>();
        /// <summary>
        /// One broker instance is handed to every CallRecording this service creates, in both
        /// AddMessage and LoadMessagesAsync.
        /// </summary>
        public RecordingPlaybackBroker _broker = new RecordingPlaybackBroker();
        /// <summary>
        /// Raised after a load, whether it succeeds or fails, after stopping, and when a created or
        /// deleted notification actually changes the list. It is not raised for status updates.
        /// </summary>
        public event EventHandler<EventArgs> MessagesLoaded;
        private bool _disposed;

        public CallRecordingService(TParent owner): base(Welnolin.Platform.Current.GetLogWriter("ContentService")["CallRecordingService"])
        {
            Owner = owner;

            // Both conditions must hold. For any other owner, logon changes and date changes do
            // not clear or refresh this list.
            if (owner is IUser user && user.IsIdentityUser)
            {
                var clientService = ClientService.ClientContext;
                clientService.PropertyChanged += ClientService_PropertyChanged;
                clientService.LogonStateChanged += Client_LogonStateChanged;
            }
        }

        private void Client_LogonStateChanged(object sender, LogonStateEventArgs e)
        {
            // Only a change to NotLoggedOn triggers this. Clear also disposes every entry, so the
            // old recordings cannot be reused after the next logon.
            if (e.NewState == LogonState.NotLoggedOn)
            {
                if (Log.IsVerboseEnabled)
                {
                    Log.Verbose("Clearing recordings due to logon state change");
                }
                Clear();
            }
        }

        private void ClientService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is null || e is null)
            {
                return;
            }

            // A date change reloads nothing from the server. It only asks each existing entry to
            // refresh itself, on a thread-pool thread, without waiting.
            if (e.PropertyName == "DateChangedProperty")
            {
                if (Log.IsVerboseEnabled)
                {
                    Log.Verbose("Reloading messages due to date changed");
                }
                RefreshAllItems().Forget();
            }
        }

        private Task RefreshAllItems()
        {
            // Task.Run moves the work off the thread that raised the event. DoRefreshAllItems
            // catches and logs its own exceptions, so the task is simply forgotten.
            return Task.Run(DoRefreshAllItems);
        }

        private void DoRefreshAllItems()
        {
            try
            {
                Log.Verbose("Refreshing callrecordings");

                // An exception from one entry's ForceRefresh ends the loop, so the entries after
                // it in the list are not refreshed on this pass.
                foreach (var callrecording in _callRecordings)
                {
                    callrecording.ForceRefresh();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Failed to refresh callrecordings", ex);
            }
        }

        /// <summary>
        /// Get copy of list of recordings
        /// </summary>
        public IEnumerable<ICallRecording> CallRecordings {
            get
            {
                lock (_callRecordings)
                {
                    // Callers get a snapshot array, which they can enumerate without the lock.
                    // Entries added or removed later do not show up in it.
                    return _callRecordings.ToArray();
                }
            }
        }

        private void OnDataObjectMessageUpdatedEvent(MDataObjectMonitor arg1, DataObject dataObject)
        {
            // Only the Status of an entry that already exists is changed. Unknown ids are ignored,
            // and MessagesLoaded is not raised.
            if (!dataObject.IsRecordingDataObject())
            {
                return;
            }

            UpdateMessage(dataObject.AsMessage());
        }

        private void OnDataObjectMessageDeletedEvent(MDataObjectMonitor arg1, DataObjectReference dataObject)
        {
            // Because of short-circuit evaluation, non-recording objects never reach
            // DeleteMessageWithId. The event and the Deleted state are published only when an
            // entry was really removed.
            if (dataObject.IsRecordingDataObject() && DeleteMessageWithId(dataObject.ObjectId))
            {
                MessagesLoaded?.Invoke(this, EventArgs.Empty);

                ClientService.ClientContext.EventAggregator.GetEvent<RecordingStateChangedEvent>().Publish(new RecordingStateChangedEvent(dataObject.ObjectId, MessageStatus.Deleted));

            }
        }

        private void OnDataObjectMessageCreatedEvent(MDataObjectMonitor arg1, DataObject dataObject)
        {
            if (!dataObject.IsRecordingDataObject())
            {
                return;
            }

            var dataObjectMessage = dataObject.AsMessage();

            // A created notification for an id that is already present becomes a status update.
            // AddMessage runs only when no entry matches, and the event fires if either call
            // returns true.
            if (UpdateMessage(dataObjectMessage) || AddMessage(dataObjectMessage))
            {
                MessagesLoaded?.Invoke(this, EventArgs.Empty);
            }
        }

        public async Task<AudioDownloadResult> FetchMessageWithIdAsync(string objectId)
        {
            var message = VoiceMailWithId(objectId);
            // Each failure path returns the same empty result: not successful, empty content type
            // and file name, and a null stream.
            if (message == null)
            {
                Log.Warn("No Message exists with id " + objectId + ", unable to download message");
                return new AudioDownloadResult(false, "", "", null);
            }

            if (message.Uri == null)
            {
                Log.Warn("No Message URI exists for message with id " + objectId + ", unable to download message");
                return new AudioDownloadResult(false, "", "", null);
            }

            if (Log.IsVerboseEnabled)
            {
                Log.Verbose($"Requesting message with id {objectId}.");
            }
            // ConfigureAwait(false) lets the rest of the method run on a thread-pool thread.
            // Nothing after this point depends on the caller's context.
            using (var result = await ClientService.ClientContext.WebReader.ReadAsync(message.Uri).ConfigureAwait(false))
            {
                if (result.Code == ErrorCode.Ok)
                {
                    // The body is copied into memory before the web result is disposed at the end
                    // of the using block. The caller owns the returned stream, and its position is
                    // reset to the start of the copied data.
                    var audioStream = new MemoryStream();
                    await result.Stream.CopyToAsync(audioStream);
                    audioStream.Position = 0;
                    return new AudioDownloadResult(true, result.ContentType, result.FileName, audioStream);
                }
                
                Log.Warn($"Unable to fetch message, error {result.Code} '{result.Message}'.");
            }

            return new AudioDownloadResult(false, "", "", null);
        }

        public async Task<AudioSetStatusResult> ArchiveMessageWithIdAsync(string objectId)
        {
            // The lookup returns the underlying data object, not the CallRecording wrapper. The
            // archive call therefore goes straight to the server object.
            var message = MessageObjectWithObjectId(objectId);
            if (message == null)
            {
                Log.Warn("No Message exists with id " + objectId + ", unable to set message status.");
                return new AudioSetStatusResult(false);
            }

            // Archiving requires the object's own CanArchive permission. The returned flag is true
            // only when the server answers ErrorCode.Ok.
            if (!message.CanArchive)
            {
                Log.Warn("No Message exists with id " + objectId + ", unable to set message status.");
                return new AudioSetStatusResult(false);
            }

            Log.Info($"Archiving VoiceMail with id '{objectId}'.");
            var result = await message.ArchiveAsync();
            Log.Info($"Archive result {result.Code} '{result.DetailedText}'.");

            return new AudioSetStatusResult(result.Code == ErrorCode.Ok);
        }

        public async Task<AudioSetStatusResult> UnArchiveMessageWithIdAsync(string objectId)
        {
            var message = MessageObjectWithObjectId(objectId);
            if (message == null)
            {
                Log.Warn("No Message exists with id " + objectId + ", unable to unarchive message.");
                return new AudioSetStatusResult(false);
            }

            // Unarchiving is carried out by marking the message as old, so it depends on
            // CanMarkAsOld rather than a separate archive permission.
            if (!message.CanMarkAsOld)
            {
                Log.Warn("Not allowed to reset Archive with id " + objectId + ", unable to unarchive message.");
                return new AudioSetStatusResult(false);
            }

            Log.Info($"UnArchiving VoiceMail with id '{objectId}'.");
            var result = await message.MarkAsOldAsync().ConfigureAwait(false);
            Log.Info($"UnArchive result {result.Code} '{result.DetailedText}'.");

            return new AudioSetStatusResult(result.Code == ErrorCode.Ok);
        }

        public async Task<AudioForwardResult> ForwardMessageWithIdAsync(string objectId, string destination)
        {
            var message = MessageObjectWithObjectId(objectId);
            if (message == null)
            {
                Log.Warn("No Message exists with id " + objectId + ", unable to set message status.");
                // The early exits here pass false as the first argument, while the final return
                // passes the server result code.
                return new AudioForwardResult(false, null, false);
            }
     
            // The destination is an extension, which is resolved to a user object. An unknown
            // extension fails before any request is sent and without showing a notification.
            var userDataForwardDestination = ClientService.ClientContext.UserObjectWithExtension(destination);
            if (userDataForwardDestination == null)
            {
                Log.Warn("No User exists with extension " + destination + " when forwarding message with id " + objectId + ", unable to forward message.");
                return new AudioForwardResult(false, null, false);
            }

            Log.Info($"Forwarding VoiceMail with id '{objectId}' to '{destination}'.");
            var notifications = ClientService.ClientContext.NotificationService;
            var result = await message.ForwardAsync(userDataForwardDestination).ConfigureAwait(false);
            // The forward result is tested directly here. The returned success flag, however, is
            // computed separately from result.Code.
            if (result)
            {
                // Success shows a notice formatted with the destination extension, then publishes
                // a Deleted state for this id.
                notifications.Info(string.Format(VoicemailForwardedNotice.RecordingForwardedNotice, destination)); 
                Log.Info($"Message was successfully forwarded");
                ClientService.ClientContext.EventAggregator.GetEvent<RecordingStateChangedEvent>().Publish(new RecordingStateChangedEvent(objectId, MessageStatus.Deleted));
            }
            else
            {
                notifications.Error( VoicemailForwardedNotice.RecordingForwardingFailedNotice);
                Log.Error("Failed to forward recording to: " + destination + " due to: '" +result.DetailedText+"'");
            }

            return new AudioForwardResult(result.Code == ErrorCode.Ok, null, false);
        }

        public async Task<AudioDeleteResult> DeleteMessageWithIdAsync(string objectId)
        {
            var message = VoiceMailWithId(objectId);
            if (message == null)
            {
                Log.Warn("No Message exists with id " + objectId + ", unable to delete message");
                return new AudioDeleteResult(false);
            }

            Log.Info($"Deleteing VoiceMail with id '{objectId}'.");
            // The delete request only goes to the server. This method leaves the local list
            // unchanged; entries are removed only by the deleted-object handler.
            var result = await message.MessageDataObject.DeleteAsync().ConfigureAwait(false);
            Log.Info($"Delete completed.");

            return new AudioDeleteResult(result.Code == ErrorCode.Ok);
        }

        /// <summary>
        /// Clear does not raise MessagesLoaded. OnStopping raises it itself after calling Clear,
        /// while the logon handler does not.
        /// </summary>
        public override void Clear()
        {
            try
            {
                IEnumerable<ICallRecording> oldMessages;

                lock (_callRecordings)
                {
                    // An empty list returns at once, so calling Clear twice is harmless.
                    if (!_callRecordings.Any())
                    {
                        return;
                    }

                    // The entries are moved into a private list under the lock. They are then
                    // marked removed and disposed outside it, so per-entry work does not hold the
                    // lock.
                    oldMessages = new List<ICallRecording>(_callRecordings);
                    _callRecordings.Clear();
                }

                foreach (var voicemail in oldMessages)
                {
                    voicemail.SetRemoved();
                    voicemail.Dispose();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Failed to clear old voicemails during logoff", ex);
            }
        }

        public override void RegisterDataObjectMonitor(MDataObjectMonitor dataMonitor)
        {
            // Unregister must receive the same monitor instance to detach these handlers.
            // Registering twice would deliver each notification twice.
            dataMonitor.DataObjectCreated += OnDataObjectMessageCreatedEvent;
            dataMonitor.DataObjectDeleted += OnDataObjectMessageDeletedEvent;
            dataMonitor.DataObjectUpdated += OnDataObjectMessageUpdatedEvent;
        }

        public override void UnregisterDataObjectMonitor(MDataObjectMonitor dataMonitor)
        {
            dataMonitor.DataObjectCreated -= OnDataObjectMessageCreatedEvent;
            dataMonitor.DataObjectDeleted -= OnDataObjectMessageDeletedEvent;
            dataMonitor.DataObjectUpdated -= OnDataObjectMessageUpdatedEvent;
        }

        protected override void OnStarting()
        {
            // The load is not awaited. The service state change is reported at once, before any
            // recordings have arrived.
            LoadMessagesAsync().Forget();

            ClientService.ClientContext.SetServiceStateChanged(this);
        }

        protected override void OnStopping()
        {
            Clear();

            // Raised after the clear so listeners read an empty CallRecordings.
            MessagesLoaded?.Invoke(this, EventArgs.Empty);

            ClientService.ClientContext.SetServiceStateChanged(this);
        }

        private void UpdateMwi()
        {
        }

        private CallRecording VoiceMailWithId(string objectId)
        {
            lock (_callRecordings)
            {
                // Entries that are not CallRecording instances yield null from the cast, which
                // callers handle the same way as a missing id.
                return _callRecordings.ToArray().FirstOrDefault(v => v.ObjectId == objectId) as CallRecording;
            }
        }

        private MessageDataObject MessageObjectWithObjectId(string objectId)
        {
            IEnumerable<ICallRecording> copy;

            lock (_callRecordings)
            {
                copy = _callRecordings.ToArray();
            }

            // The explicit cast in foreach throws InvalidCastException if the list holds an
            // ICallRecording that is not a CallRecording.
            foreach (CallRecording callRecording in copy)
            {
                if (callRecording.ObjectId == objectId)
                {
                    return callRecording.MessageDataObject;
                }
            }
            return null;
        }

        private bool UpdateMessage(MessageDataObject message)
        {
            CallRecording match;

            lock (_callRecordings)
            {
                // Only the lookup runs under the lock. The Status assignment happens outside it
                // and returns true even when the value did not change.
                match = _callRecordings.FirstOrDefault(vm => vm.ObjectId == message.ObjectId) as CallRecording;
            }

            if (match is null)
            {
                return false;
            }

            match.Status = message.Status;

            UpdateMwi();

            return true;
        }

        private bool AddMessage(MessageDataObject message)
        {
            IEnumerable<ICallRecording> copy;

            lock (_callRecordings)
            {
                copy = _callRecordings.ToArray();
            }

            // The duplicate check runs on a snapshot. The new entry is built outside the lock and
            // inserted later under a second lock.
            foreach (var callRecording in copy)
            {
                if (callRecording.ObjectId == message.ObjectId)
                {
                    return false;
                }
            }

            var callRecording1 = new CallRecording(message);
            callRecording1.Broker = _broker;

            Log.Info(
                $"Created Message '{message.ObjectId}' as {callRecording1.Status} from '{callRecording1.FromAddress}' created {callRecording1.DateCreated}.");

            var related = message.Related;
            if (related != null)
            {
                // Identity loading starts in the background. The entry goes into the list
                // immediately, before its identity has resolved.
                callRecording1.LoadIdentityAsync(related).Forget();
            }

            lock (_callRecordings)
            {
                var i = 0;

                foreach (var callRecording2 in _callRecordings)
                {
                    // The loop skips every entry that is as new or newer and inserts before the
                    // first strictly older one. For dates 10:00, 09:00, 08:00, a new 09:00 entry
                    // skips the first two (the equal date counts as <= 0), so i becomes 2, and it
                    // is inserted before 08:00. Equal dates therefore go after existing ones.
                    if (DateTime.Compare(callRecording1.DateCreated, callRecording2.DateCreated) <= 0)
                    {
                        i++;
                        continue;
                    }

                    _callRecordings.Insert(i, callRecording1);

                    UpdateMwi();

                    return true;
                }

                // Reached when the list is empty or every entry is at least as new, so the new
                // entry goes last.
                _callRecordings.Add(callRecording1);

                UpdateMwi();

                return true;
            }
        }

        private bool DeleteMessageWithId(string objectId)
        {
            ICallRecording match = null;

            // The search and the removal each take the lock. Remove returns
            // false if another thread has already taken the entry out.
            lock (_callRecordings)
            {
                // Only the first entry with a matching id is removed.
                foreach (var vm in _callRecordings)
                {
                    if (vm.ObjectId == objectId)
                    {
                        match = vm;

                        break;
                    }
                }
            }

            var result = false;

            if (match != null)
            {
                lock (_callRecordings)
                {
                    result = _callRecordings.Remove(match);
                }
            }

            // An entry is disposed only if this call removed it. An entry that another thread
            // already took out is neither disposed nor reported again.
            if (result)
            {
                match.Dispose();
            }

            UpdateMwi();

            return result;
        }

        /// <summary>
        /// The old entries are removed and disposed before the query starts. If the query fails or
        /// throws, the list stays empty rather than keeping the previous recordings.
        /// </summary>
        public async Task<bool> LoadMessagesAsync()
        {
            IEnumerable<ICallRecording> oldMessages;

            lock (_callRecordings)
            {
                oldMessages = _callRecordings.ToArray();
                _callRecordings.Clear();
            }

            if (oldMessages.Any())
            {
                foreach (var voicemail in oldMessages)
                {
                    voicemail.Dispose();
                }
            }

            if (Log.IsVerboseEnabled)
            {
                Log.Verbose("Loading Flexi Messages by querying data objects of type 'recording'.");
            }

            try
            {
                var context = ClientService.ClientContext.Context;

                // A null context returns false without raising MessagesLoaded, unlike a failed
                // query.
                if (context is null)
                {
                    return false;
                }

                var result = await context.Core.QueryDataObjectsAsync("recording");

                if (result.Result)
                {
                    var messages = new List<CallRecording>();

                    foreach (var obj in result.Value)
                    {
                        // Null results, and objects that AsMessage cannot turn into a message, are
                        // skipped without logging.
                        var message = obj?.AsMessage();

                        if (message is null)
                        {
                            continue;
                        }

                        var voicemail = new CallRecording(message);
                        voicemail.Broker = _broker;

                        var related = message.Related;
                        if (related != null)
                        {
                            voicemail.LoadIdentityAsync(related).Forget();
                        }

                        messages.Add(voicemail);

                        Log.Info(
                            $"Loaded Message '{message.ObjectId}' as {voicemail.Status} from '{voicemail.FromAddress}' created {voicemail.DateCreated}.");
                    }

                    // OrderByDescending is a stable sort, so recordings with equal DateCreated
                    // keep the order the query returned them in.
                    var loadedMessages = messages.OrderByDescending(o => o.DateCreated).ToList();
                    int count;

                    lock (_callRecordings)
                    {
                        // New entries are appended, not merged. Any entries added by created
                        // notifications after the clear at the top end up before the loaded ones,
                        // and the count includes them.
                        _callRecordings.AddRange(loadedMessages);

                        count = _callRecordings.Count;
                    }

                    Log.Info($"LoadFlexiMessages() loaded {count} target(s).");

                    UpdateMwi();

                    MessagesLoaded?.Invoke(this, EventArgs.Empty);

                    return true;
                }

                // A failed query still raises the event, so listeners stop waiting and see an
                // empty list.
                MessagesLoaded?.Invoke(this, EventArgs.Empty);

                Log.Warn($"Not a single VoiceMail returned, " + result.Result.DetailedText + ".");
            }
            catch (Exception ex)
            {
                Log.Error("Error when loading voicemails", ex);
            }

            return false;
        }

        protected override void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                // The handlers are removed even if the constructor never attached them. Removing a
                // delegate that was not subscribed has no effect in C#.
                var clientService = ClientService.ClientContext;
                clientService.PropertyChanged -= ClientService_PropertyChanged;
                clientService.LogonStateChanged -= Client_LogonStateChanged;

                // Listeners are dropped before Clear. Clear does not raise the event anyway, so no
                // listener hears about the final clear.
                MessagesLoaded = null;
                Clear();
            }

            // The flag is set only when disposing is true. A finalizer-path call with false leaves
            // it unset, so a later disposing call still does the cleanup.
            _disposed = disposing;
            base.Dispose(disposing);
        }
    }
}
