/*
 * Presents one MessageDataObject as a call recording for the UI, copying its sender, status,
 * duration, permissions and history into the inherited RecordedCall state. The constructor copies
 * these values once through InitDataObject, then listens to the message's PropertyChanged so that
 * each later change re-reads just the affected field. When the message has no sender name, a
 * name-resolution callback fills in the title and name later. User actions such as marking,
 * listening, archiving, forwarding, deleting and editing the comment are handed to the message
 * object. Dispose detaches the handler and cancels the name subscription.
 */
namespace LanbeNo.Ui.Services
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;

    using Welnolin;
    using Welnolin.IO;
    using Welnolin.Web;
    using Welnolin.LanbeNo;
    using Welnolin.LanbeNo.DataObjects.Classes;

    using LanbeNo.Ui.Infrastructure;
    using LanbeNo.Ui.Infrastructure.Exceptions;
    using LanbeNo.Ui.Infrastructure.Properties;
    using LanbeNo.Ui.Infrastructure.Results;

    public class CallRecording : RecordedCall, LanbeNo.Ui.Infrastructure.ICallRecording, Infrastructure.IContentSearch
    {
        /// <summary>
        /// Makes a repeated Dispose return early instead of unhooking twice.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Taken from the message at construction; the ObjectId setter can replace it later.
        /// </summary>
        private string _objectId;
        private MessageDataObject _message;
        private INameResolutionService _nameResolutionServiceV2;
        /// <summary>
        /// Subscription received through the name callback, kept so that it can be cancelled on
        /// Dispose or when a different one replaces it.
        /// </summary>
        private INameResolutionSubscription _nameSubscription;

        public CallRecording(MessageDataObject message)
        {
            // Rejected up front because every later step reads from the message.
            _message = message ?? throw new ArgumentNullException(nameof(message));
            _objectId = message.ObjectId;
            // The logger is scoped per message, so an id of 42 tags its entries "[Msg42]".
            SetLogger(Platform.Current.GetLogWriter("ContentService")["Recording"]["[Msg" + _objectId + "]"]);
            _nameResolutionServiceV2 = ClientService.ClientContext.NameResolutionService;

            // Values are copied before the handler is attached, so the handler only ever refreshes
            // fields that are already initialised.
            InitDataObject(message);

            message.PropertyChanged += OnMessageDataObject_PropertyChangedEvent;
        }

        /// <summary>
        /// Copies every displayed field from the message into base-class state; ForceRefresh calls
        /// it again to re-read them all.
        /// </summary>
        private void InitDataObject(MessageDataObject message)
        {
            SetCreateDate(message.DateCreatedUtc);
            FromAddress = message.From;
            FromName = message.CommonName;
            _status = message.Status;
            _duration = message.MessageDuration;
            // The title stays empty until a resolved name arrives, if no common name is known.
            SetTitle(FromName ?? "");
            ForwardedWhen = message.DateForwardedUtc;
            ForwardedBy = message.ForwardedFrom?.CommonName ?? "";
            LoadHistory(message);
            SetSubtitle(FromAddress);
            Uri = message.LocationUri;
            _canArchive = message.CanArchive;
            _canMarkAsNew = message.CanMarkAsNew;
            _canMarkAsOld = message.CanMarkAsOld;
            _canForward = message.CanForward;
            // Delete rights come from the message ACL rather than from a flag on the message.
            _canDelete = message.ACL.CanDelete();
            _canComment = SupportsNotes;
            _canSignalListened = message.CanListened;

            // Name resolution is requested only for a blank name; OnUserNameDataChanged later sets
            // the title and FromName.
            if (string.IsNullOrWhiteSpace(FromName))
            {
                _nameResolutionServiceV2.Subscribe(FromAddress, OnUserNameDataChanged, true);
            }

            // Checking the level first skips building the interpolated string when verbose logging
            // is off.
            if (_log?.IsVerboseEnabled == true)
            {
                _log?.Verbose($"Message from '{FromAddress}' created '{DateCreated}' with Status '{Status}' and duration {Duration.TotalSeconds} sec loaded.");
            }
        }

        /// <summary>
        /// Keeps at most one subscription: a different subscription cancels and replaces the stored
        /// one. Only a Found result changes the title and FromName; any other status leaves them as
        /// they are.
        /// </summary>
        private void OnUserNameDataChanged(INameResolutionSubscription subscription, IResolveNameResultEventArgs item)
        {
            if (_nameSubscription != subscription)
            {
                _nameSubscription?.Cancel();
                _nameSubscription = subscription;
            }

            if (item.Status == SearchStatus.Found)
            {
                string name = item.Result.Name;
                SetTitle(name);
                FromName = name;
            }
        }

        /// <summary>
        /// Maps each changed message property to a refresh of one field. Names that are not listed,
        /// along with IsModified and IsMonitored, cause no action.
        /// </summary>
        private void OnMessageDataObject_PropertyChangedEvent(object sender, PropertyChangedEventArgs e)
        {
            // A change without a sender or arguments is ignored.
            if (sender == null || e == null)
            {
                return;
            }

            if (_log?.IsVerboseEnabled == true)
            {
                _log?.Verbose("property '" + e.PropertyName + "' changed ..");
            }

            switch (e.PropertyName)
            {
                case nameof(MessageDataObject.Status):
                    // Flag-like fields go through Set with the backing field and the public
                    // property name.
                    Set(ref _status, _message.Status, nameof(Status), _log);
                    break;

                case nameof(MessageDataObject.CanForward):
                    Set(ref _canForward, _message.CanForward, nameof(CanForward), _log);
                    break;

                case nameof(MessageDataObject.CanArchive):
                    Set(ref _canArchive, _message.CanArchive, nameof(CanArchive), _log);
                    break;

                case nameof(MessageDataObject.CanMarkAsNew):
                    Set(ref _canMarkAsNew, _message.CanMarkAsNew, nameof(CanMarkAsNew), _log);
                    break;

                case nameof(MessageDataObject.CanMarkAsOld):
                    Set(ref _canMarkAsOld, _message.CanMarkAsOld, nameof(CanMarkAsOld), _log);
                    break;

                case nameof(MessageDataObject.CanListened):
                    // CanListened and ACL go through their property setters instead of Set.
                    CanSignalListened = _message.CanListened;
                    break;

                case "IsModified":
                case "IsMonitored":
                    break;

                case nameof(MessageDataObject.ACL):
                    CanDelete = _message.ACL.CanDelete();
                    break;

                case nameof(MessageDataObject.Note):
                    // Comment reads the note straight from the message, so only a notification is
                    // needed here.
                    OnPropertyChanged(nameof(Comment));
                    break;

                case "History":
                    LoadHistory(_message);
                    break;

                case nameof(MessageDataObject.DateCreatedUtc):
                    SetCreateDate(_message.DateCreatedUtc);
                    break;
            }
        }

        public MessageDataObject MessageDataObject { get => _message; }

        protected override CallRecordingType RecordingType => Ui.Infrastructure.CallRecordingType.Recording;

        public override string ObjectId
        {
            get => _objectId;
            set => SetValue(ref _objectId, value, nameof(ObjectId));
        }

        /// <summary>
        /// Reads "" once the message is cleared by Dispose or when it has no note.
        /// </summary>
        public override string Comment
        {
            get => _message?.Note ?? "";
            set
            {
                // A local copy keeps the message reference stable even if Dispose clears the field
                // during the update.
                var message = _message;
                if (message == null)
                {
                    return;
                }

                // An identical value, compared with the invariant culture, makes no server call.
                if (!string.Equals(value, message.Note, StringComparison.InvariantCulture))
                {
                    try
                    {
                        // The note is set and announced before the server update, so the UI shows
                        // the new text even if the update then fails.
                        message.Note = value;
                        OnPropertyChanged(nameof(Comment));
                        // RunSync blocks the caller until the update finishes.
                        WPResult result = AsyncHelper.RunSync(message.UpdateAsync);
                        if (!result)
                        {
                            _log?.Error($"Failed to update note for message code:{result.Code}, message: '{result.DetailedText}'");

                            // The warning uses the localized text when present and otherwise the
                            // detailed text.
                            string msg = result.HaveLocalizedText ? result.LocalizedText : result.DetailedText;
                            ClientService.ClientContext.NotificationService.Warn(msg);
                        }
                    }
                    catch (Exception e)
                    {
                        // Exceptions are logged and not rethrown, so the setter never throws to a
                        // binding.
                        _log?.Error("Error when updating comment for message", e);
                    }
                }
            }
        }

        /// <summary>
        /// Fire-and-forget; does nothing after Dispose or when the message disallows it.
        /// </summary>
        public override void MarkAsNew()
        {
            var message = _message;
            if (message?.CanMarkAsNew == true)
            {
                message.MarkAsNewAsync().Forget();
            }
        }

        public override void MarkAsOld()
        {
            var message = _message;
            if (message?.CanMarkAsOld == true)
            {
                message.MarkAsOldAsync().Forget();
            }
        }

        /// <summary>
        /// Falls back to MarkAsOld when listening cannot be signalled, and that call is itself a
        /// no-op if it is not allowed.
        /// </summary>
        public override void SignalListened()
        {
            var message = _message;
            if (message?.CanListened == true)
            {
                _log?.Info($"Signalling listened for : {message.MessageType}|{message.InstanceId}");
                message.ListenedAsync().Forget();
            }
            else
            {
                MarkAsOld();
            }
        }

        public ContentItemType ContentType => Infrastructure.ContentItemType.CallRecording;

        /// <summary>
        /// Re-reads every field from the message, then raises the notifications on the UI thread.
        /// </summary>
        public override void ForceRefresh()
        {
            InitDataObject(_message);
            LanbeNoObject.RunOnUiThread(Refresh, "ForceRefresh");
        }

        /// <summary>
        /// Raises change notifications for each displayed property without re-reading the message.
        /// </summary>
        public override void Refresh()
        {
            if (_log?.IsVerboseEnabled == true)
            {
                _log?.Verbose("Refreshing voicemail '" + ObjectId + "'");
            }

            OnPropertyChanged(nameof(Uri));
            OnPropertyChanged(nameof(Duration));
            OnPropertyChanged(nameof(FromAddress));
            OnPropertyChanged(nameof(FromName));
            OnPropertyChanged(nameof(Status));
            OnPropertyChanged(nameof(ObjectId));
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(Subtitle));
            OnPropertyChanged(nameof(Picture));
            OnPropertyChanged(nameof(DateCreated));
            OnPropertyChanged(nameof(DateCreatedText));
        }

        public override async Task<AudioDownloadResult> DownloadAsync()
        {
            // A missing URI returns a failed result with empty strings and no stream instead of
            // throwing.
            if (Uri == null)
            {
                _log?.Warn("No Message URI exists for message with id " + ObjectId + ", unable to download message");
                return new AudioDownloadResult(false, "", "", null);
            }

            if (_log?.IsVerboseEnabled == true)
            {
                _log?.Verbose("Requesting message with id " + ObjectId + ".");
            }

            using (var result = await ClientService.ClientContext.WebReader.ReadAsync(Uri, WebReaderOptions.Empty, (IProgress<StreamProgress>)null, default(CancellationToken)).ConfigureAwait(false))
            {
                // A code of 0 counts as success; any other code is logged and thrown as
                // DownloadMessageFailedException.
                if (result.Code == 0)
                {
                    // The body is buffered so it outlives the response, which is disposed at the
                    // end of the using block; the caller owns the returned stream.
                    MemoryStream audioStream = new MemoryStream();
                    await result.Stream.CopyToAsync(audioStream).ConfigureAwait(true);
                    // Rewound so that readers start at the first byte.
                    audioStream.Position = 0;
                    return new AudioDownloadResult(true, result.ContentType, result.FileName, audioStream);
                }
                else
                {
                    _log?.Warn($"Unable to fetch message, error {result.Code} '{result.Message}'.");
                    throw new DownloadMessageFailedException(Resources.UnableToLoadRecording);
                }
            }
        }

        public override async Task ArchiveAsync()
        {
            // Returns without a server call when archiving is not allowed.
            if (!CanArchive)
            {
                _log?.Warn("No Message exists with id " + ObjectId + ", unable to set message status.");
                return;
            }
            _log?.Info("Archiving VoiceMail with id '" + ObjectId + "'.");
            var response = await _message.ArchiveAsync().ConfigureAwait(true);
            _log?.Info($"Archive result {response.Code} '{response.DetailedText}'.");
        }

        public override async Task UnarchiveAsync()
        {
            // Unarchiving is done by marking the message as old, so it is gated on CanMarkAsOld.
            if (!CanMarkAsOld)
            {
                _log?.Warn("Not allowed to reset Archive with id " + ObjectId + ", unable to unarchive message.");
                return;
            }
            _log?.Info("UnArchiving VoiceMail with id '" + ObjectId + "'.");
            var response = await _message.MarkAsOldAsync().ConfigureAwait(false);
            _log?.Info($"UnArchive result {response.Code} '{response.DetailedText}'.");
        }

        public override async Task ForwardAsync(object target)
        {
            Welnolin.LanbeNo.DataObjects.DataObjectReference destination = null;

            // A string target is treated as an extension and resolved to a user; if no user is
            // found, the method logs and returns without forwarding.
            if (target is string ext)
            {
                destination = ClientService.ClientContext.UserObjectWithExtension(ext);
                if (destination == null)
                {
                    _log?.Warn($"No User exists with extension {ext} when forwarding message with id {ObjectId}, unable to forward message.");
                    return;
                }
            }

            _log?.Info($"Forwarding VoiceMail with id '{ObjectId}' to '{destination}'.");
            var response = await _message.ForwardAsync(destination).ConfigureAwait(false);
            _log?.Info($"Archive result {response.Code} '{response.DetailedText}'.");
        }

        public override async Task DeleteAsync()
        {
            _log?.Info("Deleteing VoiceMail with id '" + ObjectId + "'.");
            // Exceptions from the delete call reach the caller.
            await _message.DeleteAsync().ConfigureAwait(false);
            _log?.Info("Delete completed.");
        }

        protected override void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (_log?.IsVerboseEnabled == true)
            {
                _log?.Verbose("Disposing LanbeNoVoiceMail");
            }

            if (disposing)
            {
                // The field is cleared first, so the members that check _message turn into no-ops
                // after disposal.
                var message = _message;
                _message = null;
                if (message != null)
                {
                    message.PropertyChanged -= OnMessageDataObject_PropertyChangedEvent;
                }
                _nameSubscription?.Cancel();
                _nameSubscription = null;
                _nameResolutionServiceV2 = null;
            }
            _disposed = disposing;

            // The base Dispose is reached on every call that gets past the guard.
            base.Dispose(disposing);
        }
    }
}
