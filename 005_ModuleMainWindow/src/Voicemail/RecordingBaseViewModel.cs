using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Welnolin;
using Welnolin.LanbeNo.DataObjects.Classes;
using Prism.Commands;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Services;

namespace ModuleMainWindow.Voicemail
{
    /// <summary>
    /// Base of a voicemail or call recording in a list: mirrors the recording's texts and state, and
    /// holds the commands (listen, call, archive, delete...) that the subclasses decide on.
    /// </summary>
    public abstract class RecordingBaseViewModel : ContentItemBaseViewModel, IContentSearch
    {
        protected readonly LogWriter _log;
        private MessageStatus _status;
        private bool _isArchived;
        private bool _isForwarding;
        private bool _disposed;

        /// <summary>
        /// Throws on a null recording or log. The texts are filled before the recording's events
        /// are subscribed.
        /// </summary>
        protected RecordingBaseViewModel(RecordedCall recording, LogWriter log)
        {
            RecordingObject = recording ?? throw new ArgumentNullException(nameof(recording));
            _log = log ?? throw new ArgumentNullException(nameof(log));
            ObjectId = recording.ObjectId;
            SearchParameter = recording.FromAddress;

            CallCommand = new DelegateCommand<object>(OnCall, CanCall);
            ListenCommand = new DelegateCommand<object>(OnListen, CanListen);
            FastForwardCommand = new DelegateCommand<object>(OnFastForward, CanFastForward);
            ForwardMessageCommand = new DelegateCommand<object>(OnForwardMessage, CanForwardMessage);
            MarkAsNewCommand = new DelegateCommand<object>(OnMarkAsNew, CanMarkAsNew);
            ArchiveCommand = new DelegateCommand<object>(OnArchive, CanArchive);
            SaveToDiskCommand = new DelegateCommand<object>(OnSaveToDisk, CanSaveToDisk);
            DeleteCommand = new DelegateCommand<object>(DeleteButtonExecuted, CanExecuteDelete);
            CreateContactCommand = new DelegateCommand<object>(OnCreateContact, CanCreateContact);
            CopyToClipboardCommand = new DelegateCommand<object>(OnCopyToClipboard, CanCopyToClipboard);
            ShowDetailsCommand = new DelegateCommand<object>(OnShowDetails);
            // A double click runs the same command as showing the details.
            DoubleClickCommand = ShowDetailsCommand;

            UpdateTexts();
            recording.PropertyChanged += Recording_PropertyChanged;
            recording.Removed += Recording_Removed;
        }

        /// <summary>
        /// Set to null on dispose. The getters below then fall back to their defaults.
        /// </summary>
        public RecordedCall RecordingObject { get; private set; }

        public DelegateCommand<object> CallCommand { get; }
        public DelegateCommand<object> ListenCommand { get; }
        public DelegateCommand<object> FastForwardCommand { get; }
        public DelegateCommand<object> ForwardMessageCommand { get; }
        public DelegateCommand<object> MarkAsNewCommand { get; }
        public DelegateCommand<object> ArchiveCommand { get; }
        public DelegateCommand<object> SaveToDiskCommand { get; }
        public DelegateCommand<object> DeleteCommand { get; }
        public DelegateCommand<object> CreateContactCommand { get; }
        public DelegateCommand<object> CopyToClipboardCommand { get; }
        public DelegateCommand<object> ShowDetailsCommand { get; }

        public abstract ContentItemType ContentType { get; }

        public string FromName => RecordingObject?.FromName;
        public string FromAddress => RecordingObject?.FromAddress;
        /// <summary>
        /// DateTime.MinValue once the recording is gone.
        /// </summary>
        public DateTime DateCreated => RecordingObject?.DateCreated ?? DateTime.MinValue;
        public TimeSpan Duration => RecordingObject?.Duration ?? TimeSpan.Zero;
        public bool IsPlaying => RecordingObject?.IsPlaying ?? false;
        public long Position => RecordingObject?.Position ?? 0;
        public bool CanForward => RecordingObject?.CanForward ?? false;
        public bool CanDelete => RecordingObject?.CanDelete ?? false;
        public bool CanArchiveMessage => RecordingObject?.CanArchive ?? false;
        public bool CanMarkAsOld => RecordingObject?.CanMarkAsOld ?? false;
        public bool CanComment => RecordingObject?.CanComment ?? false;

        public string Comment
        {
            get => RecordingObject?.Comment;
            set
            {
                var recording = RecordingObject;
                // Writes only when the text differs under an invariant-culture comparison, so an
                // unchanged value never reaches the recording.
                if (recording != null && !string.Equals(recording.Comment, value, StringComparison.InvariantCulture))
                    recording.Comment = value;
            }
        }

        public MessageStatus Status
        {
            get => _status;
            protected set => Set(ref _status, value);
        }

        public bool IsArchived
        {
            get => _isArchived;
            protected set => Set(ref _isArchived, value);
        }

        /// <summary>
        /// Shows the forward choices of the item.
        /// </summary>
        public bool IsForwarding
        {
            get => _isForwarding;
            set => Set(ref _isForwarding, value);
        }

        /// <summary>
        /// Called on the UI thread with the recording's status as read when the change was raised.
        /// </summary>
        protected abstract void UpdateMessageStatus(MessageStatus newStatus);
        protected abstract void CreateContextMenu();
        protected abstract bool CanCall(object obj);
        protected abstract void OnCall(object obj);
        protected abstract bool CanListen(object obj);
        protected abstract void OnListen(object obj);
        protected abstract bool CanFastForward(object obj);
        protected abstract void OnFastForward(object obj);
        protected abstract bool CanForwardMessage(object obj);
        protected abstract void OnForwardMessage(object obj);
        protected abstract bool CanMarkAsNew(object obj);
        protected abstract void OnMarkAsNew(object obj);
        protected abstract bool CanArchive(object obj);
        protected abstract void OnArchive(object obj);
        protected abstract bool CanSaveToDisk(object obj);
        protected abstract bool CanExecuteDelete(object obj);
        protected abstract void DeleteButtonExecuted(object obj);
        protected abstract bool CanCreateContact(object obj);
        protected abstract void OnCreateContact(object obj);
        protected abstract bool CanCopyToClipboard(object obj);
        protected abstract void OnCopyToClipboard(object obj);
        protected abstract void OnShowDetails(object obj);

        /// <summary>
        /// The save is started and not awaited; errors are left to the recording with the given
        /// log.
        /// </summary>
        protected virtual void OnSaveToDisk(object obj)
        {
            RecordingObject?.SaveToDiskAsync(_log).Forget();
        }

        /// <summary>
        /// Plays the recording, or pauses it while it plays.
        /// </summary>
        protected async Task TogglePlayPauseAsync()
        {
            var recording = RecordingObject;
            if (recording == null)
                return;

            // ConfigureAwait(true) resumes on the calling context, normally the UI thread.
            if (recording.IsPlaying)
                await recording.PauseAsync().ConfigureAwait(true);
            else
                await recording.ToggleResumeAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Archives the recording, or takes an archived one out of the archive.
        /// </summary>
        protected async Task ToggleArchiveStatusAsync()
        {
            var recording = RecordingObject;
            if (recording == null)
                return;

            // Uses this view model's IsArchived, not the recording's. A recording that is not
            // archived and cannot be archived is left as it is.
            if (IsArchived)
                await recording.UnarchiveAsync().ConfigureAwait(true);
            else if (recording.CanArchive)
                await recording.ArchiveAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Forwards the recording to an extension, a user or a group snapshot.
        /// </summary>
        public Task ForwardAsync(object target)
        {
            var recording = RecordingObject;
            // Returns a completed task when disposed or given no target, so callers can always
            // attach a continuation.
            return recording == null || target == null ? Task.CompletedTask : recording.ForwardAsync(target);
        }

        /// <summary>
        /// Requires RecordingObject to be set. The subtitle shows the address only when there is a
        /// name, so a title that falls back to the address does not show it twice.
        /// </summary>
        private void UpdateTexts()
        {
            var recording = RecordingObject;
            SetTitle(string.IsNullOrWhiteSpace(recording.FromName) ? recording.FromAddress : recording.FromName);
            SetSubtitle(recording.HaveFromName ? recording.FromAddress : "");
            SetSubSubtitle(recording.DateCreatedText);
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(Subtitle));
            OnPropertyChanged(nameof(SubSubtitle));
        }

        private void Recording_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == null || e == null)
                return;

            switch (e.PropertyName)
            {
                case nameof(RecordedCall.Status):
                    // The status is read here, on the raising thread, and applied on the UI
                    // thread.
                    LanbeNoObject.RunOnUiThread(UpdateMessageStatus, RecordingObject.Status, nameof(Recording_PropertyChanged));
                    break;
                case nameof(RecordedCall.FromName):
                case nameof(RecordedCall.FromAddress):
                    // The texts are rebuilt on the UI thread, while the property of the same name
                    // is raised right away.
                    LanbeNoObject.RunOnUiThread(UpdateTexts, nameof(Recording_PropertyChanged));
                    OnPropertyChanged(e.PropertyName);
                    break;
                // The player state is exposed only through IsPlaying.
                case nameof(RecordedCall.PlayerState):
                    OnPropertyChanged(nameof(IsPlaying));
                    break;
                // This view model has properties of these names, so the name is forwarded as it
                // is. Other properties are ignored.
                case nameof(RecordedCall.Position):
                case nameof(RecordedCall.Comment):
                case nameof(RecordedCall.CanComment):
                    OnPropertyChanged(e.PropertyName);
                    break;
            }
        }

        private void Recording_Removed(object sender, RemovedEventArgs e)
        {
            SetIsRemoved();
        }

        /// <summary>
        /// Unsubscribing stops recording events after dispose and lets the recording drop this view
        /// model.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                var recording = RecordingObject;
                if (recording != null)
                {
                    recording.PropertyChanged -= Recording_PropertyChanged;
                    recording.Removed -= Recording_Removed;
                }
                RecordingObject = null;
            }

            _disposed = disposing;
            base.Dispose(disposing);
        }
    }
}
