using System;
using System.ComponentModel;
using System.Windows.Media;
using Welnolin;
using Prism.Commands;
using ModuleMainWindow.Activities;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Properties;

namespace ModuleMainWindow
{
    /// <summary>
    /// An activity in a list: its title, time period and message, a background telling whether it
    /// is active, later today or later on; a click opens it in the editor, the menu deletes it.
    /// </summary>
    public abstract class ContentItemActivityViewModel : ContentItemBaseViewModel, IContentSearch
    {
        private readonly Brush _activeBrush;
        private readonly Brush _passedBrush;
        private readonly Brush _upcomingBrush;
        private readonly Brush _futureBrush;

        protected ContentItemActivityViewModel(IActivityEditor parent, IActivity activity, Brush activeBrush, Brush passedBrush, Brush upcomingBrush, Brush futureBrush)
        {
            EditorViewModel = parent;
            Activity = activity ?? throw new ArgumentNullException(nameof(activity));
            ObjectId = activity.ObjectId;
            _activeBrush = activeBrush;
            _passedBrush = passedBrush;
            _upcomingBrush = upcomingBrush;
            _futureBrush = futureBrush;

            // Edit needs both an editor and an editable activity; Dispose clears the editor, which
            // disables the command.
            EditCommand = new DelegateCommand<object>(o => EditorViewModel?.EditActivity(this), o => EditorViewModel != null && Activity.IsEditable);
            DeleteCommand = new DelegateCommand<object>(OnDelete, o => Activity.IsRemovable);
            // A click does the same as Edit.
            ClickCommand = EditCommand;

            // Menu items are added only here, so a later change to IsEditable or IsRemovable
            // leaves the menu as it is.
            if (activity.IsEditable)
                ContextMenuItems.Add(new ContextMenuItemViewModel<object>(ContextMenuIconWrapper.Instance[ContextMenuIconWrapper.IconIndex.Edit], Resources.ActivityEditorEditDiversion, EditCommand, this));
            if (activity.IsRemovable)
                ContextMenuItems.Add(new ContextMenuItemViewModel<object>(ContextMenuIconWrapper.Instance[ContextMenuIconWrapper.IconIndex.Remove], Resources.Delete, DeleteCommand, this));

            UpdateTexts();
        }

        public IActivity Activity { get; }

        public IActivityEditor EditorViewModel { get; private set; }

        public ContentItemType ContentType => ContentItemType.Activity;

        public ActivityStatus ActivityStatus => Activity.ActivityStatus;

        public DelegateCommand<object> EditCommand { get; }

        public DelegateCommand<object> DeleteCommand { get; }

        /// <summary>
        /// Called once the activity has been deleted.
        /// </summary>
        protected virtual void OnActivityDeleted()
        {
        }

        /// <summary>
        /// async void, so every exception is caught here; none could reach a caller.
        /// </summary>
        private async void OnDelete(object obj)
        {
            try
            {
                // ConfigureAwait(true) resumes on the captured context before OnActivityDeleted
                // runs.
                if (await Activity.DeleteAsync().ConfigureAwait(true))
                    OnActivityDeleted();
            }
            catch (Exception ex)
            {
                p_log.Error("Error when deleting activity", ex);
            }
        }

        private void UpdateTexts()
        {
            var activity = Activity;
            Title = activity.Title;
            Subtitle = activity.TimeperiodDescription;
            SubSubtitle = activity.HaveSubject ? activity.Subject : "";

            // Only the date of From is compared with today's local date: an active activity comes
            // first, then one starting today, then a later one, and an earlier inactive one counts
            // as passed. For example, an inactive activity from 09:00 today gets the upcoming
            // brush all day.
            var today = DateTime.Now.Date;
            ImageBackground = activity.IsActive ? _activeBrush
                : activity.From.Date == today ? _upcomingBrush
                : activity.From.Date > today ? _futureBrush
                : _passedBrush;
            OnPropertyChanged(nameof(ActivityStatus));
        }

        /// <summary>
        /// Any property change redraws all texts, and it may arrive off the UI thread.
        /// </summary>
        protected void Activity_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == null || e == null)
                return;

            LanbeNoObject.RunOnUiThread(UpdateTexts, nameof(Activity_PropertyChanged));
        }

        protected override void Dispose(bool disposing)
        {
            // Clearing the editor disables Edit and drops the reference to it.
            if (disposing)
                EditorViewModel = null;
            base.Dispose(disposing);
        }
    }
}
