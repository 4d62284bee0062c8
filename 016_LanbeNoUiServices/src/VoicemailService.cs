/*
 * Keeps an in-memory, newest-first list of voicemail wrappers for an owner. The list is loaded by
 * a query when the service starts, then kept current by data-object monitor events for created,
 * updated and deleted message objects. A lock on the list guards reads and writes, and snapshots
 * are taken before items are handed out or disposed. After each change the count of messages with
 * status New is recomputed and raised as a property change, and list events are raised to
 * listeners. Per-id operations such as download, archive, unarchive, forward and delete look the
 * message up in the list and delegate to its data object or the web reader, returning a failed
 * result when it is missing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Welnolin;
using Welnolin.IO;
using Welnolin.Web;
using Welnolin.LanbeNo;
using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.DataObjects.Classes;
using Welnolin.LanbeNo.Monitoring;
using Prism.Events;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Infrastructure.Results;
using LanbeNo.Ui.Services.Extensions;
using Properties = LanbeNo.Ui.Infrastructure.Properties;

namespace LanbeNo.Ui.Services
{
    /// <summary>Flexible messages for the current user.</summary>
    public sealed class VoicemailService<TParent> : ServiceBase<TParent>, IVoicemailService
        where TParent : class
    {
        /// <summary>
        /// Raised after a full load and also after each single add or delete, so listeners can
        /// treat it as a general list-changed signal.
        /// </summary>
        public event EventHandler MessagesLoaded;
        public event EventHandler<VoicemailAddedEventArgs> MessageAdded;
        public event EventHandler<VoicemailRemovedEventArgs> MessageRemoved;
        public event EventHandler<VoicemailStatusChangedEventArgs> MessageStatusChanged;
        public event EventHandler<VoicemailsClearedEventArgs> MessagesCleared;

        /// <summary>
        /// Serves as both the message store and the lock object; entries are kept ordered by
        /// DateCreated, newest first.
        /// </summary>
        private readonly List<IVoicemail> _voicemails = new List<IVoicemail>();
        private bool _disposed;

        /// <summary>
        /// Written through the NewMessagesCount setter, which raises a change only when the value
        /// differs; Clear resets it to zero directly.
        /// </summary>
        private int _numberOfNewVoicemails;

        #region Construction

        /// <summary>Create a new flexi messages service.</summary>
        /// <param name="owner">The client that owns this service.</param>
        public VoicemailService(TParent owner)
            : base(Platform.Current.GetLogWriter("ContentService")["Voicemail"])
        {
            Owner = owner;

            // Only an owner that is an IUser with IsIdentityUser gets the logon and date-change
            // subscriptions; other owners, such as a Group, keep their list until Clear or
            // Dispose.
            var user = owner as IUser;
            if (user is { IsIdentityUser: true })
            {
                var client = ClientService.ClientContext;
                client.PropertyChanged += ClientService_PropertyChanged;
                client.LogonStateChanged += Client_LogonStateChanged;
            }
        }

        #endregion

        private void Client_LogonStateChanged(object sender, LogonStateEventArgs e)
        {
            // Only the move into LoggedOff empties the list; every other logon state leaves it as
            // is.
            if (e.NewState != LogonState.LoggedOff) return;
            
            if (Log.IsVerboseEnabled) Log.Verbose("Clearing messages due to logon state change");
            Clear();
        }


        private void ClientService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == null || e == null) return;
            var owner = (ClientService)sender;
            // Only the "DateChangedProperty" name triggers a refresh; the refresh runs as an
            // unawaited task and logs its own errors.
            if (e.PropertyName != "DateChangedProperty") return;


            if (Log.IsVerboseEnabled) Log.Verbose("Reloading messages due to date changed");
            RefreshAllItems().Forget();
        }

        private Task RefreshAllItems()
        {
            // Task.Run moves the refresh loop off the thread that raised the property change.
            return Task.Run(DoRefreshAllItems);
        }

        private void DoRefreshAllItems()
        {
            try
            {
                Log.Verbose("Refresh voicemail items");

                // Each wrapper is asked to refresh itself; an exception from one message ends the
                // loop for the rest and is logged rather than rethrown, because the catch sits
                // outside the loop.
                foreach (var message in _voicemails)
                {
                    message.ForceRefresh();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Failed to refresh voicemail items", ex);
            }
        }

        #region Properties

        /// <summary>Gets a list of all current messages.</summary>
        /// <value>A <see cref="IReadOnlyList{T}"/> that contains variable containing the current messages.</value>
        public IReadOnlyList<IVoicemail> Messages
        {
            get
            {
                // Returns a copy made under the lock, so callers can enumerate while messages are
                // added or removed; the voicemail objects themselves are shared, not copied.
                lock (_voicemails) return new List<IVoicemail>(_voicemails).AsReadOnly();
            }
        }

        public int NewMessagesCount
        {
            get => _numberOfNewVoicemails;
            private set
            {
                // Equal values return early so PropertyChanged fires only on a real change, for
                // example 3 then 3 raises nothing.
                if (_numberOfNewVoicemails == value) return;

                _numberOfNewVoicemails = value;
                OnPropertyChanged(nameof(NewMessagesCount));
            }
        }

        #endregion

        #region Event Handlers

        private void OnDataObjectMessageCreatedEvent(MDataObjectMonitor arg1, DataObject dataObject)
        {
            // Data objects that are not messages are ignored.
            if (dataObject.IsMessageDataObject())
            {
                var message = dataObject.AsMessage();

                lock (_voicemails)
                {
                    // A create event for an id already in the list is treated as an update.
                    // Holding the lock across both calls keeps the check and the add together; the
                    // inner locks re-enter on the same thread. In this path, AddMessage raises its
                    // events and notification while the lock is still held.
                    if (!UpdateMessage(message)) AddMessage(message);
                }
            }
        }

        private void OnDataObjectMessageUpdatedEvent(MDataObjectMonitor arg1, DataObject dataObject)
        {
            if (dataObject.IsMessageDataObject())
            {
                var message = dataObject.AsMessage();
                // An update for an id not in the list is dropped, since UpdateMessage returns
                // false and nothing is added.
                UpdateMessage(message);
            }
        }

        private void OnDataObjectMessageDeletedEvent(MDataObjectMonitor arg1, DataObjectReference dataObject)
        {
            // Returns without raising anything for non-message references or ids that are not
            // cached.
            if (!dataObject.IsMessageDataObject()) return;        
            if (!DeleteMessage(dataObject.ObjectId)) return;
            
            MessageRemoved?.Invoke(this, new VoicemailRemovedEventArgs(dataObject));
            MessagesLoaded?.Invoke(this, EventArgs.Empty);
            // Publishes a Prism recording-state event that marks the removed id as Archived.
            var voicemailEvent = ClientService.ClientContext.EventAggregator.GetEvent<RecordingStateChangedEvent>();
            voicemailEvent.Publish(new RecordingStateChangedEvent(dataObject.ObjectId, MessageStatus.Archived));
        }

        #endregion
     
        /// <summary>
        /// Downloads the audio for a cached message. A missing message, a null Uri or any error
        /// code other than None gives a failed result with an empty content type and file name.
        /// </summary>
        public async Task<AudioDownloadResult> FetchMessageWithIdAsync(string objectId)
        {
            var message = VoiceMailWithId(objectId);
            if (message == null)
            {
                Log.Warn($"No Message exists with id {objectId}, unable to download message");
                return new AudioDownloadResult(false, "", "");
            }

            if (message.Uri == null)
            {
                Log.Warn($"No Message URI exists for message with id {objectId}, unable to download message");
                return new AudioDownloadResult(false, "", "");
            }

            if (Log.IsVerboseEnabled) Log.Verbose($"Requesting message with id {objectId}.");
            // The web result is disposed when this block ends, so its stream is copied into a
            // MemoryStream before the method returns.
            using (var result = await ClientService.ClientContext.WebReader
                .ReadAsync(message.Uri).ConfigureAwait(false))
            {
                if (result.Code == ErrorCode.None)
                {
                    var audioStream = new MemoryStream();
                    await result.Stream.CopyToAsync(audioStream).ConfigureAwait(true);
                    // Rewinds the copy so the consumer reads from the start; the returned stream
                    // is not disposed here.
                    audioStream.Position = 0;
                    return new AudioDownloadResult(true, result.ContentType, result.FileName, audioStream);
                }

                // After logging, control falls out of the using block to the failed result below.
                Log.Warn($"Unable to fetch message, error {result.Code} '{result.Message}'.");
            }

            return new AudioDownloadResult(false, "", "");
        }

        /// <summary>
        /// Works on the message data object, not the wrapper. The cached list is not changed here;
        /// a status change reaches it only through OnDataObjectMessageUpdatedEvent if the monitor
        /// reports one. Success means ErrorCode.None.
        /// </summary>
        public async Task<AudioSetStatusResult> ArchiveMessageWithIdAsync(string objectId)
        {
            var message = MessageObjectWithObjectId(objectId);
            if (message == null)
            {
                Log.Warn($"No Message exists with id {objectId}, unable to set message status.");
                return new AudioSetStatusResult(false);
            }

            if (!message.CanArchive)
            {
                Log.Warn($"No Message exists with id {objectId}, unable to set message status.");
                return new AudioSetStatusResult(false);
            }

            Log.Info($"Archiving VoiceMail with id '{objectId}'.");
            var result = await message.ArchiveAsync().ConfigureAwait(true);
            Log.Info($"Archive result {result.Code} '{result.DetailedText}'.");
            return new AudioSetStatusResult(result.Code == ErrorCode.None);
        }

        /// <summary>
        /// Unarchiving relies on the CanMarkAsOld permission and MarkAsOldAsync; success means
        /// ErrorCode.None.
        /// </summary>
        public async Task<AudioSetStatusResult> UnArchiveMessageWithIdAsync(string objectId)
        {
            var message = MessageObjectWithObjectId(objectId);
            if (message == null)
            {
                Log.Warn($"No Message exists with id {objectId}, unable to unarchive message.");
                return new AudioSetStatusResult(false);
            }

            if (!message.CanMarkAsOld)
            {
                Log.Warn($"Not allowed to reset Archive with id {objectId}, unable to unarchive message.");
                return new AudioSetStatusResult(false);
            }

            Log.Info($"UnArchiving VoiceMail with id '{objectId}'.");
            var result = await message.MarkAsOldAsync().ConfigureAwait(false);
            Log.Info($"UnArchive result {result.Code} '{result.DetailedText}'.");
            return new AudioSetStatusResult(result.Code == ErrorCode.None);
        }

        /// <summary>
        /// The destination is an extension that is resolved to a user object. Each failure path
        /// shows the same error notification to the user and returns a false result.
        /// </summary>
        public async Task<AudioForwardResult> ForwardMessageWithIdAsync(string objectId, string destination)
        {
            var notifications = ClientService.ClientContext.NotificationService;

            var message = MessageObjectWithObjectId(objectId);
            if (message == null)
            {
                notifications.Error(Properties.Resources.RecordingForwardingFailedNotice);
                Log.Warn($"Failed to forward recording with id {objectId} to {destination} "
                         +"because it could not be located.");    
                // These early failures build the result with false, as does a failed server result
                // below.
                return new AudioForwardResult(false);
            }
            
            var user = ClientService.ClientContext.UserObjectWithExtension(destination);
            if (user == null)
            {
                notifications.Error(Properties.Resources.RecordingForwardingFailedNotice);
                Log.Warn($"Failed to forward recording with id {objectId} to: {destination} "
                         +"because no user matching that destination could be found.");    
                return new AudioForwardResult(false);
            }
            
            Log.Info($"Forwarding recording with id '{objectId}' to '{destination}'.");
            var result = await message.ForwardAsync(user).ConfigureAwait(false);
            // The result is used as a bool to pick the notification and whether to publish the
            // Archived state event. The returned flag is derived separately from Code being None.
            if (result)
            {
                notifications.Info(string.Format(Properties.Resources.RecordingForwardedNotice, destination));
                Log.Info("Message was successfully forwarded");

                var voicemailEvent = ClientService.ClientContext.EventAggregator.GetEvent<RecordingStateChangedEvent>();
                voicemailEvent.Publish(new RecordingStateChangedEvent(objectId, MessageStatus.Archived));
            }
            else
            {
                notifications.Error(Properties.Resources.RecordingForwardingFailedNotice);
                Log.Error($"Failed to forward recording to: {destination} due to: '{result.DetailedText}'");
            }

            return new AudioForwardResult(result.Code == ErrorCode.None);
        }

        /// <summary>
        /// Deletes the server-side data object only. The cached entry is removed later, when the
        /// monitor reports the delete through OnDataObjectMessageDeletedEvent.
        /// </summary>
        public async Task<AudioDeleteResult> DeleteMessageWithIdAsync(string objectId)
        {
            var message = VoiceMailWithId(objectId);
            if (message == null)
            {
                Log.Warn($"No Message exists with id {objectId}, unable to delete message");
                return new AudioDeleteResult(false);
            }

            Log.Info($"Deleteing VoiceMail with id '{objectId}'.");
            var result = await message.MessageDataObject.DeleteAsync().ConfigureAwait(false);
            Log.Info("Delete completed.");
            return new AudioDeleteResult(result.Code == ErrorCode.None);
        }

        #region Methods
        /// <summary>
        /// Swaps the list out under the lock and disposes the old wrappers outside it. Exceptions
        /// are logged, not rethrown.
        /// </summary>
        public override void Clear()
        {
            try
            {
                List<IVoicemail> oldMessages = null;
                lock (_voicemails)
                {
                    // An empty list returns inside the try, so neither the count reset nor
                    // MessagesCleared happens.
                    if (!_voicemails.Any()) return;
                    oldMessages = new List<IVoicemail>(_voicemails);
                    _voicemails.Clear();
                }

                _numberOfNewVoicemails = 0;

                if (oldMessages != null && oldMessages.Any())
                {
                    // Disposing outside the lock keeps it free while wrappers run their dispose
                    // logic.
                    foreach (var voicemail in oldMessages) voicemail.Dispose();
                }

                MessagesCleared?.Invoke(this, new VoicemailsClearedEventArgs());
            }
            catch (Exception ex)
            {
                Log.Error("Failed to clear old voicemails during logoff", ex);
            }
        }

        public override void RegisterDataObjectMonitor(MDataObjectMonitor dataMonitor)
        {
            // Removing first makes registration repeatable: registering the same monitor twice
            // still leaves one handler of each kind, since removing a handler that is not attached
            // changes nothing.
            UnregisterDataObjectMonitor(dataMonitor);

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
        #endregion

        #region Service<TParent> Members

        /// <summary>Called to start this service.</summary>
        protected override void OnStarting()
        {
            // The load is not awaited, so the service state is reported before the messages
            // arrive.
            LoadMessagesAsync().Forget();
            ClientService.ClientContext.SetServiceStateChanged(this);
        }

        /// <summary>Called to stop this service.</summary>
        protected override void OnStopping() { ClientService.ClientContext.SetServiceStateChanged(this); }

        /// <summary>
        /// Counts messages with status New under the lock, for example 5 cached with 2 New gives 2;
        /// the setter raises a change only if the number differs.
        /// </summary>
        private void UpdateMwi()
        {
            lock (_voicemails)
            {
                NewMessagesCount = _voicemails.Count(m => m.Status == MessageStatus.New);
            }
        }

        /// <summary>
        /// Returns null both for an unknown id and for an entry that is not a concrete Voicemail.
        /// </summary>
        private Voicemail VoiceMailWithId(string objectId)
        {
            lock (_voicemails)
            {
                // Searches an array copy of the list rather than the list itself.
                return _voicemails.ToArray().FirstOrDefault(v => v.ObjectId == objectId) as Voicemail;
            }
        }

        private MessageDataObject MessageObjectWithObjectId(string objectId)
        {
            lock (_voicemails)
            {
                var voicemails = _voicemails.ToArray();
                foreach (Voicemail voicemail in voicemails)
                {
                    if (voicemail.ObjectId == objectId) return voicemail.MessageDataObject;
                }
            }

            return null;
        }

        /// <summary>
        /// Copies the server status onto the cached wrapper and recomputes the count. It returns
        /// false for an unknown id so the create handler can fall back to AddMessage.
        /// </summary>
        private bool UpdateMessage(MessageDataObject message)
        {
            Voicemail voicemail;
            lock (_voicemails)
            {
                voicemail = _voicemails.FirstOrDefault(vm => vm.ObjectId == message.ObjectId) as Voicemail;
                if (voicemail == null) return false;
            }

            // The status assignment runs after the lock is released.
            voicemail.Status = message.Status;
            UpdateMwi();
            return true;
        }

        /// <summary>Adds a <see cref="Voicemail"/> to this collection.</summary>
        /// <returns>True if the the message was added, otherwise False.</returns>
        public bool AddMessage(MessageDataObject message)
        {
            // A duplicate id returns false without creating a wrapper or raising events.
            lock (_voicemails)
            {
                foreach (var v in _voicemails)
                {
                    if (v.ObjectId == message.ObjectId) return false;
                }
            }

            Voicemail newVoicemail = new Voicemail(message);
            var owner = Owner as LanbeNoObject;
            if (owner != null) newVoicemail.Owner = owner;

            var identity = message.Related;
            // The identity load is started without being awaited, so names may fill in after the
            // added event.
            if (identity != null) newVoicemail.LoadIdentityAsync(identity).Forget();

            Log.Info($"Created Message '{message.ObjectId}' as {newVoicemail.Status}"
                     + $" from '{newVoicemail.FromAddress}' created {newVoicemail.DateCreated}.");

            lock (_voicemails)
            {
                var voicemailAdded = false;
                var index = 0;
                // Inserts before the first entry that is strictly older. With dates 10:00, 09:00
                // and 08:00, a new 09:00 goes in at index 2, after the existing 09:00; 11:00 goes
                // in at index 0; 07:00 reaches the end and is appended.
                foreach (var voicemail in _voicemails)
                {
                    if (DateTime.Compare(newVoicemail.DateCreated, voicemail.DateCreated) > 0)
                    {
                        _voicemails.Insert(index, newVoicemail);
                        voicemailAdded = true;
                        break;
                    }

                    index++;
                }

                // Add to end of list
                if (!voicemailAdded) _voicemails.Add(newVoicemail);
            }

            // Subscribes so later Status changes on this wrapper raise MessageStatusChanged.
            newVoicemail.PropertyChanged += OnVoicemail_PropertyChanged;

            MessageAdded?.Invoke(this, new VoicemailAddedEventArgs(newVoicemail));
            UpdateMwi();

            MessagesLoaded?.Invoke(this, EventArgs.Empty);

            // Show notification
            var currentUser = Owner as IUser;
            // The popup is shown only when the owner is the current user, so a group-owned list
            // adds silently.
            if (currentUser != null && currentUser == ClientService.ClientContext.CurrentUser)
            {
                // The caller label falls back from FromName to FromAddress to the unknown-caller
                // resource when the values are null or blank.
                var callerId = Properties.Resources.UnknownCallerAddress;
                if (!string.IsNullOrWhiteSpace(newVoicemail.FromName)) callerId = newVoicemail.FromName;
                else if (!string.IsNullOrWhiteSpace(newVoicemail.FromAddress)) callerId = newVoicemail.FromAddress;

                ClientService.ClientContext.NotificationService?.Info(string.Format(
                    Properties.Resources.NewVoiceMailFrom, callerId));
            }

            return true;
        }

        private void OnVoicemail_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == null || e == null) return;
            var voicemail = sender as IVoicemail;
            if (voicemail == null) return;

            // Only Status changes are forwarded; other property changes on a wrapper are ignored.
            if (e.PropertyName == nameof(Voicemail.Status))
                MessageStatusChanged?.Invoke(this, new VoicemailStatusChangedEventArgs(voicemail));
        }

        /// <summary>Deletes a cached message from flexi messages.</summary>
        /// <param name="objectId">The ID of the <see cref="Voicemail"/> to remove.</param>
        /// <returns>True if the message was removed, otherwise False.</returns>
        public bool DeleteMessage(string objectId)
        {
            // Removes only the first entry with a matching id. Breaking right after Remove stops
            // the foreach before the changed list is enumerated again.
            IVoicemail message = null;
            var result = false;
            lock (_voicemails)
            {
                foreach (var v in _voicemails)
                {
                    if (v.ObjectId != objectId) continue;
                    message = v;
                    result = _voicemails.Remove(v);
                    break;
                }
            }

            if (message != null)
            {
                // The removed wrapper is marked and disposed outside the lock.
                message.SetRemoved();
                message.Dispose();
            }

            // The count update and MessagesLoaded run even when no entry matched, in which case
            // the result is false.
            UpdateMwi();

            MessagesLoaded?.Invoke(this, EventArgs.Empty);

            return result;
        }
        #endregion

        /// <summary>Gets all messages.</summary>
        /// <returns>A <see cref="Task"/> that returns True if all messages loaded, otherwise False.</returns>
        public async Task<bool> LoadMessagesAsync()
        {
            // Builds the new list on the side and then swaps it in under one lock, so readers see
            // either the old set or the new one.
            if (Log.IsVerboseEnabled)
                Log.Verbose("Loading Flexi Messages by querying data objects of type 'message'.");

            var voicemails = new List<IVoicemail>();
            var wpContext = ClientService.ClientContext.Context;
            // With no context the new list stays empty, yet it still replaces the cached items and
            // the method returns true.
            if (wpContext != null)
            {
                try
                {
                    WPOutput<IReadOnlyList<DataObject>> response;
                    // A Group owner queries from the point of view of a telephony-group reference
                    // built from its group id; any other owner runs the plain message query.
                    if (Owner is Group group)
                    {
                        var groupObjectRef = wpContext.Core.CreateDataObjectReference("telephony-group", group.Membership.GroupId);
                        response = await ClientService.ClientContext.Context.Core.QueryDataObjectsAsync("message", DataObjectContext.WithPointOfView(groupObjectRef));
                    }
                    else response = await wpContext.Core.QueryDataObjectsAsync("message").ConfigureAwait(true);

                    // A failed query is logged and leaves an empty list, which still replaces the
                    // cache and returns true. Only an exception returns false and leaves the
                    // cached list untouched.
                    if (response.Result)
                    {
                        if (Log.IsVerboseEnabled)
                            Log.Verbose($"  Loading {response.Value.Count} messages.");

                        var messageQueryModels = new List<IVoicemail>();
                        foreach (var message in response.Value)
                        {
                            // Entries that are null, or for which AsMessage gives null, are
                            // skipped.
                            var msg = message?.AsMessage();
                            if (msg == null) continue;
                            var voicemail = new Voicemail(msg);
                            
                            var o = Owner as LanbeNoObject;
                            if (o != null) voicemail.Owner = o;

                            voicemail.PropertyChanged += OnVoicemail_PropertyChanged;

                            var identity = msg.Related;
                            if (identity != null) voicemail.LoadIdentityAsync(identity).Forget();

                            messageQueryModels.Add(voicemail);
                        }

                        // Sorted newest first to match the insertion order kept by AddMessage.
                        voicemails = messageQueryModels.OrderByDescending(o => o.DateCreated).ToList();
                    }
                    else
                    {
                        Log.Error($"Failed to query voicemails [{response.Result.Code}] {response.Result.DetailedText}");
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Error when loading voicemails", ex);
                    return false;
                }
            }

            lock (_voicemails)
            {
                _voicemails.Clear();
                _voicemails.AddRange(voicemails);
            }

            UpdateMwi();

            if (!voicemails.Any())
            {
                Log.Warn("Not a single VoiceMail returned..");
            }
            else
            {
                Log.Info($"{voicemails.Count} messages have been loaded..");
            }

            MessagesLoaded?.Invoke(this, EventArgs.Empty);
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            // _disposed is set only when disposing is true, so a call with false does not stop a
            // later Dispose(true) from running.
            if (_disposed) return;

            if (disposing)
            {
                ClientService.ClientContext.LogonStateChanged -= Client_LogonStateChanged;
                ClientService.ClientContext.PropertyChanged -= ClientService_PropertyChanged;
                MessagesLoaded = null;
                // Clear runs before MessagesCleared is detached, so current listeners still hear
                // the final cleared event; MessagesLoaded is detached first and does not fire.
                Clear();
                MessagesCleared = null;
            }
            
            _disposed = disposing;
            base.Dispose(disposing);
        }
    }
}
