/*
 * Abstract base for a recorded message shown in the UI, holding its status, timing, transcript,
 * forwarding details and caller identity, and raising a property-change notification when most of
 * them change. Capability flags such as CanArchive and CanDelete start with fixed defaults and
 * only subclasses can change them, while the actions themselves (delete, archive, download,
 * forward, mark as new or old) are left abstract. Subclasses fill the private history list through
 * LoadHistory, which raises HistoryUpdated, and readers get copies through History. SetRemoved
 * raises Removed for subscribers.
 */
using System;
using System.Threading.Tasks;
using Welnolin.LanbeNo;
using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.Security;
using Welnolin.LanbeNo.DataObjects.Classes;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Infrastructure.Results;
using System.Collections.Generic;
namespace LanbeNo.Ui.Services
{
    public abstract class Recording : LanbeNoDataObject, IRecording
    {
      private bool _disposed;
      /// <summary>
      /// Every read and rebuild of this list takes a lock on it, and readers only ever get a copy,
      /// so a rebuild never changes a list a caller is holding.
      /// </summary>
      readonly IList<IRecordingHistoryItem> _history = new List<IRecordingHistoryItem>();
      string _dateCreatedText = "";
      protected MessageStatus _status;
      protected TimeSpan _duration;
      private DateTime _dateCreated;
      private DateTime? _dateListened;
      private DateTime? _forwardedWhen;
      private string _forwardedBy;
      private string _transcript;
      private string _transcriptCultureName;

      protected bool _canArchive = true;

      protected bool _canMarkAsNew = true;

      protected bool _canMarkAsOld = true;

      protected bool _canSignalListened = false;
      /// <summary>
      /// Static, so every instance shares one cached answer; it stays null until SupportsNotes is
      /// first read.
      /// </summary>
      protected static bool? _supportsMessageDataObjectV3;

      protected bool _canDelete = true;

      protected bool _canForward = true;
      protected bool _canComment = false;
      private EIDIdentity? _identity;
      public event EventHandler<HistoryUpdatedEventArgs> HistoryUpdated;
      public event EventHandler<RemovedEventArgs> Removed;

    /// <summary>
    /// Sets Identity only when the reference resolves to a non-null object whose class is
    /// "call-history"; in every other case the current Identity is kept.
    /// </summary>
    public async Task LoadIdentityAsync(DataObjectReference identityObjectRef)
    {
        DataObject i = await identityObjectRef.ResolveAsync();
        if (i != null)
        {
            if (i.ObjectClass == "call-history")
            {
                Identity = i.AsCallHistory().EIDIdentity;
            }
        }
    }

      public bool SupportsNotes
      {
        get
        {
            // The server is asked only once per process. If there is no context at that moment,
            // false is cached and later reads return it without asking again.
            if (!_supportsMessageDataObjectV3.HasValue)
            {
                var b = ClientService.ClientContext.Context?.ServerSupportsDataObject("message", 3) ?? false;
                _supportsMessageDataObjectV3 = b;
            }
            return _supportsMessageDataObjectV3.Value;
        }
      }

      /// <summary>
      /// Get or set the Identity of the caller.
      /// </summary>
      public EIDIdentity? Identity
      {
          get { return _identity; }
          // Unlike Status and Duration below, this setter raises the change notification even when
          // the new value equals the old one.
          set
          {
              _identity = value;
              OnPropertyChanged(nameof(Identity));
          }
      }
      public MessageStatus Status
      {
        get { return _status; }
        set
        {
          if (_status != value)
          {
            _status = value;
            OnPropertyChanged(nameof(Status));
          }
        }
      }
    
      public TimeSpan Duration
      {
        get { return _duration; }
        set
        {
          if (_duration != value)
          {
            _duration = value;
            OnPropertyChanged(nameof(Duration));
          }
        }
      }
    
      public DateTime DateCreated
      {
        get { return _dateCreated; }
        set
        {
          if (_dateCreated != value)
          {
            _dateCreated = value;
            OnPropertyChanged(nameof(DateCreated));
          }
        }
      }

      public string DateCreatedText
      {
        get { return _dateCreatedText; }
        set { SetValue(ref _dateCreatedText, value); }
      }
      
      public DateTime? DateListened
      {
        get { return _dateListened; }
        set
        {
          if (_dateListened != value)
          {
            _dateListened = value;
            OnPropertyChanged(nameof(DateListened));
          }
        }
      }

      public string ForwardedBy
      {
        get { return _forwardedBy; }
        protected set { Set(ref _forwardedBy, value); }
      }

      public DateTime? ForwardedWhen
      {
        get { return _forwardedWhen; }
        protected set { Set(ref _forwardedWhen, value); }
      }

      public abstract void MarkAsNew();

      public abstract void MarkAsOld();

      public bool CanArchive
      {
        get { return _canArchive; }
        protected set
        {
          SetValue(ref _canArchive, value);
        }
      }

      public bool CanMarkAsNew
      {
        get { return _canMarkAsNew; }
        protected set
        {
          SetValue(ref _canMarkAsNew, value);
        }
    }

    public bool CanMarkAsOld
      {
        get { return _canMarkAsOld; }
        protected set
        {
          SetValue(ref _canMarkAsOld, value);
        }
      }

      public bool CanSignalListened
    {
      get { return _canSignalListened; }
      protected set
      {
        SetValue(ref _canSignalListened, value);
      }
    }

    public bool CanForward
      {
        get { return _canForward; }
        protected set
        {
          SetValue(ref _canForward, value);
        }
      }

      public bool CanDelete
      {
        get { return _canDelete; }
        protected set
        {
          SetValue(ref _canDelete, value);
        }
      }

      /// <summary>
      /// Is this user permitted to edit Notes hence Comment field
      /// </summary>
      public bool CanComment
      {
        get
        {
          return _canComment;
        }

        protected set
        {
          SetValue(ref _canComment, value);
        }
      }

      public abstract string Comment { get; set; }

      public string Transcript
      {
        get { return _transcript; }
        set
        {
          // Besides Transcript, HaveTranscript is also announced as changed, because it is
          // computed from Transcript and has no setter of its own to raise it.
          if (!string.Equals(_transcript, value, StringComparison.InvariantCulture))
          {
            _transcript = value;
            OnPropertyChanged(nameof(Transcript));
            OnPropertyChanged(nameof(HaveTranscript));
          }
        }
      }

      /// <summary>
      /// A null, empty or whitespace-only transcript all count as having none.
      /// </summary>
      public bool HaveTranscript => !string.IsNullOrWhiteSpace(Transcript);

      public string TranscriptCultureName
    {
      get => _transcriptCultureName;
      set
      {
        if (!string.Equals(_transcriptCultureName, value, StringComparison.InvariantCulture))
        {
          _transcriptCultureName = value;
          OnPropertyChanged(nameof(TranscriptCultureName));
        }
      }
    }

      public bool IsFromToday
      {
        get
        {
          var todaysDate = DateTime.Today;
          // ToLocalTime treats an Unspecified kind as UTC and leaves a Local value unchanged. For
          // example, 23:30 UTC read at UTC+2 becomes 01:30 on the next day, so the recording is
          // reported as from that next day.
          var recordingsDate = DateCreated.ToLocalTime();
          return (todaysDate == recordingsDate.Date);
        }
      }

      public abstract void SignalListened();

      public virtual IList<IRecordingHistoryItem> History
      {
        get
        {
          lock (_history)
          {
            // Returns a new list on every call, so adding to or removing from the result never
            // affects the recording's own history.
            return new List<IRecordingHistoryItem>(_history);
          }
        }
      }

      public abstract void ForceRefresh();

      public virtual void SetRemoved()
      {
        RaiseRemoved();
      }

      public abstract Task DeleteAsync();

      public abstract Task ArchiveAsync();

      public abstract Task UnarchiveAsync();

      public abstract Task<AudioDownloadResult> DownloadAsync();

      public abstract Task ForwardAsync(object target);
    
      /// <summary>
      /// Sets the date and its friendly text together. The DateCreated setter changes only the
      /// date, so code that writes that setter directly leaves DateCreatedText unchanged.
      /// </summary>
      protected void SetCreateDate(DateTime dateCreated)
      {
        Set(ref _dateCreated, dateCreated);
        Set(ref _dateCreatedText, FriendlyTime.FriendlyDateTimeFromDate("", dateCreated, false, false, false));
      }

      protected void LoadHistory(MessageDataObject message)
      {
        lock (_history)
        {
          // The existing items are always cleared first, so a message whose History is null leaves
          // the list empty instead of keeping old entries.
          _history.Clear();
          var historyItems = message.History;
          if (historyItems != null)
          {
            foreach (var historyItem in historyItems)
            {
              var h = new VoicemailHistoryItem(historyItem);
              _history.Add(h);
            }
          }
        }

        // Raised after the lock is released, so handlers run without holding it. It is raised on
        // every load, even when the items are the same as before.
        RaiseHistoryUpdated();
      }
      protected override void Dispose(bool disposing)
      {
        // Once _disposed is set, later calls return without reaching the base Dispose.
        if (_disposed)
          return;
        _disposed = disposing;
        base.Dispose(disposing);
      }
      protected void RaiseHistoryUpdated()
      {
        // With no subscribers nothing happens; otherwise handlers run on the calling thread before
        // this method returns.
        HistoryUpdated?.Invoke(this, new HistoryUpdatedEventArgs());
      }

      protected void RaiseRemoved()
      {
        // Same pattern as RaiseHistoryUpdated: a fresh args object on each call and a
        // null-conditional invoke, so it is a no-op when nobody subscribes.
        Removed?.Invoke(this, new RemovedEventArgs());
      }
  }
}
