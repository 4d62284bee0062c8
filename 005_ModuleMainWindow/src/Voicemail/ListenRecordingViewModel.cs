/*
 * Lets the user view and edit the comment on the recording being played, and keeps it in sync with
 * that recording. OnLoad copies the comment from Context.RecordingViewModel and subscribes to that
 * recording's PropertyChanged, so later comment changes there are copied into Comment on the UI
 * thread. Saving writes Comment back to the recording, shows a "saved" status and starts a
 * one-shot timer. After 3 seconds the timer clears the status on the UI thread. OnUnload stops the
 * timer, unsubscribes and stops playback if the recording is still playing.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Media;
using JetBrains.Annotations;
using Prism.Commands;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Services;
using Brush = System.Windows.Media.Brush;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace ModuleMainWindow.Voicemail {
  [UsedImplicitly]
  public class ListenRecordingViewModel : RecordingContentBaseViewModel {
    private static readonly SolidColorBrush Red = new SolidColorBrush(Color.FromRgb(244, 63, 57));
    /// <summary>
    /// Read from the application resources when the type is first initialized, so
    /// Application.Current and this resource must exist before any instance is created.
    /// </summary>
    private static readonly Brush PlayerSubtitleForegroundBrush = (Brush)System.Windows.Application.Current.Resources[@"playerSubtitleForegroundBrush"];

    /// <summary>
    /// True only while OnLoad runs; CanSaveComment returns false during that time, so copying in
    /// the recording's comment cannot enable saving.
    /// </summary>
    private bool _isInitializing;
    private string _comment;
    private string _updateCommentStatus;
    private Timer _saveProgressTimer;

    /// <summary>Initializes a new instance of ListenRecordingViewModel</summary>
    public ListenRecordingViewModel() {
      SaveCommentCommand = new DelegateCommand<object>(OnSaveComment, CanSaveComment);
    }

    /// <summary>
    /// Saving is possible only when a recording is attached and allows comments, the text has at
    /// most 200 characters, loading has finished, and the local text differs from the recording's.
    /// For example, both "abc" gives false.
    /// </summary>
    private bool CanSaveComment(object arg) {
      var message = RecordingViewModel;
      if (message == null) return false;

      return message.CanComment && IsAllowedCommentLength && !_isInitializing && !String.Equals(_comment, message.Comment, StringComparison.InvariantCulture);
    }

    /// <summary>
    /// Due time 3000 ms with period 0 fires once. If a timer is already pending, that timer and its
    /// deadline are kept.
    /// </summary>
    private void RescheduleTimer() {
      var timer = _saveProgressTimer;
      if (timer != null) return;

      timer = new Timer(TimerElapsedCallback, null, 3000, 0);

      _saveProgressTimer = timer;
    }

    private void StopSaveProgressTimer() {
      var saveProgressTimer = _saveProgressTimer;
      // The field is cleared before disposing, so a callback that runs afterwards finds null and
      // returns.
      _saveProgressTimer = null;
      if (saveProgressTimer == null) return;

      try {
        saveProgressTimer.Dispose();
      } catch (ObjectDisposedException) {
        //Do nothing, we were already disposed
      }
    }

    /// <summary>
    /// Runs on a thread-pool thread. Taking and clearing the field first means that only one of
    /// this callback and StopSaveProgressTimer disposes a given timer.
    /// </summary>
    private void TimerElapsedCallback(object state) {
      var saveProgressTimer = _saveProgressTimer;
      _saveProgressTimer = null;
      if (saveProgressTimer == null) return;
      saveProgressTimer.Dispose();

      LanbeNoObject.RunOnUiThread(ClearUpdateComment, @"TimerElapsedCallback");
    }

    private void OnSaveComment(object arg) {
      var message = RecordingViewModel;
      if (message == null) return;

      message.Comment = Comment;

      UpdateCommentStatus = LanbeNo.Ui.Infrastructure.Properties.Resources.StatusSaved;

      RescheduleTimer();

      // The recording now holds the same text, so re-evaluating disables the save command until
      // the comment is edited again.
      SaveCommentCommand.RaiseCanExecuteChanged();
    }

    public RecordingBaseViewModel RecordingViewModel { get; set; }

    public DelegateCommand<object> SaveCommentCommand { get; }

    public string Comment {
      get => _comment;
      set {
        // Notifications go out only on a real change and also refresh the counter text, its brush
        // and the save command.
        if (!String.Equals(_comment, value, StringComparison.InvariantCulture)){
          _comment = value;
          OnPropertyChanged(nameof(Comment));
          OnPropertyChanged(nameof(CommentLengthDescription));
          OnPropertyChanged(nameof(CommentStateForegroundColorBrush));
          SaveCommentCommand.RaiseCanExecuteChanged();
        }
      }
    }

    public bool IsAllowedCommentLength => CommentLength <= CommentMaxLength;

    /// <summary>
    /// A null comment counts as length 0.
    /// </summary>
    public int CommentLength => (this._comment ?? "").Length;

    public int CommentMaxLength => 200;

    /// <summary>
    /// For example, 12 characters gives "12/200".
    /// </summary>
    public string CommentLengthDescription => String.Format(@"{0}/{1}", CommentLength, CommentMaxLength);

    /// <summary>
    /// At 201 characters the counter switches to red.
    /// </summary>
    public Brush CommentStateForegroundColorBrush => IsAllowedCommentLength ? PlayerSubtitleForegroundBrush : Red;

    public string UpdateCommentStatus {
      // A null status reads as "", and IsUpdateCommentStatusVisible is false for null, empty or
      // whitespace text.
      get => _updateCommentStatus ?? "";
      set {
        if (Set(ref _updateCommentStatus, value)) OnPropertyChanged(nameof(IsUpdateCommentStatusVisible));
      }
    }

    public bool IsUpdateCommentStatusVisible => !String.IsNullOrWhiteSpace(_updateCommentStatus);

    /// <summary>
    /// The finally block resets _isInitializing even if Context.RecordingViewModel is null and the
    /// member access throws.
    /// </summary>
    protected override void OnLoad() {
      try {
        _isInitializing = true;
        var message = Context.RecordingViewModel;

        Comment = message.Comment;

        message.PropertyChanged += Message_PropertyChanged;
        RecordingViewModel = message;
        
        OnPropertyChanged(nameof(RecordingViewModel));
      } finally {
        _isInitializing = false;
      }
    }

    private void Message_PropertyChanged(object sender, PropertyChangedEventArgs e) {
      if (sender == null || e == null) return;

      var message = sender as RecordingBaseViewModel;
      if (message == null) return;

      if (e.PropertyName == nameof(RecordingBaseViewModel.Comment)) {
        // The change may be raised on another thread, so the new value is applied to Comment on
        // the UI thread.
        LanbeNoObject.RunOnUiThread(SetComment, message.Comment, @"Message_PropertyChanged");
      }
    }

    protected override void OnUnload() {
      // Stopping the timer first avoids a status update after unload; ClearUpdateComment also
      // checks IsLoaded in case a callback is already queued.
      StopSaveProgressTimer();

      var message = RecordingViewModel;
      RecordingViewModel = null;
      if (message != null) {
        message.PropertyChanged -= Message_PropertyChanged;

        if (message.IsPlaying) {
          message?.RecordingObject.StopAsync();
        }
      }
    }

    private void ClearUpdateComment() {
      if (!IsLoaded) return;
      UpdateCommentStatus = "";
    }

    private void SetComment(string comment) {
      Comment = comment;
    }
  }
}
