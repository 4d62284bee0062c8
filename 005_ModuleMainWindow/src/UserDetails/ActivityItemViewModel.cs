/*
 * Wraps one activity as an item in the user details activity list, adding a cached chronological
 * category and snapshots of the activity's origin, active and editable flags. The constructor
 * copies those flags from the activity and subscribes to its PropertyChanged; Dispose removes that
 * subscription. When an activity is deleted, OnActivityDeleted asks the owning editor to reload,
 * but only if that editor is the activities list view model.
 */
using ModuleMainWindow.Activities;
using System;
using System.Windows.Media;
using LanbeNo.Ui.Infrastructure;
using Welnolin.LanbeNo.DataObjects.Classes;

namespace ModuleMainWindow.UserDetails
{
    public partial class ActivityItemViewModel : ContentItemActivityViewModel
    {
        #region fields

        private bool _disposed;
        private bool _isActive;
        private bool _isEditable;

        private IActivity _activity;

        private ActivityOrigin _origin;
        /// <summary>
        /// Unknown means "not yet computed". GetChronologicalCategory fills this field on its first
        /// call and returns the stored value from then on.
        /// </summary>
        private ChronoCategory _chronoCategory;

        #endregion fields

        #region constructors

        public ActivityItemViewModel(IActivityEditor parent, IActivity activity,
            Brush activeBrush, Brush passedBrush, Brush upcomingBrush, Brush futureBrush) :
            base(parent, activity, activeBrush, passedBrush, upcomingBrush, futureBrush)
        {
            _activity = activity ?? throw new ArgumentNullException(nameof(activity));

            _origin = activity.Origin;
            _isActive = activity.IsActive;
            _isEditable = activity.IsEditable;

            activity.PropertyChanged += Activity_PropertyChanged;
        }

        #endregion constructors

        #region properties

        /// <summary>
        /// Classifies the activity against the local clock, checking in this order: the active
        /// flag, a start date equal to today, a start date after today, and finally an earlier
        /// date. For example, on the 10th an inactive activity starting on the 10th at 18:00 is
        /// Upcoming, one starting on the 12th is Future, and one starting on the 9th is Passed.
        /// Because the result is cached, a later change to IsActive or From does not reclassify
        /// this item.
        /// </summary>
        public ChronoCategory GetChronologicalCategory()
        {
            var result = _chronoCategory;
            if (result != ChronoCategory.Unknown)
            {
                return result;
            }

            var now = DateTime.Now;
            var nowDate = now.Date;
            // The active flag is checked before any date, so an active activity that started days
            // ago is still Active.
            if (Activity.IsActive)
            {
                result = ChronoCategory.Active;
            }
            else if (Activity.From.Date == nowDate)
            {
                result = ChronoCategory.Upcoming;
            }
            else if (Activity.From.Date > nowDate)
            {
                result = ChronoCategory.Future;
            }
            else if (Activity.From.Date < now)
            {
                result = ChronoCategory.Passed;
            }

            _chronoCategory = result;
            return result;
        }

        public ActivityOrigin Origin => _origin;

        public bool IsActive
        {
            get
            {
                return _isActive;
            }
            set
            {
                if (_isActive != value)
                {
                    _isActive = value;
                    OnPropertyChanged(nameof(IsActive));
                }
            }
        }

        public bool IsEditable
        {
            get
            {
                return _isEditable;
            }
            set
            {
                if (_isEditable != value)
                {
                    _isEditable = value;
                    OnPropertyChanged(nameof(IsEditable));
                }
            }
        }

        #endregion

        protected override void OnActivityDeleted()
        {
            if (EditorViewModel is ActivitiesViewModel view)
            {
                view.ReloadActivities();
            }
        }

        #region IDisposable

        protected override void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                // The reference is cleared before the handler is detached, so the item no longer
                // holds the activity after disposal.
                var entity = _activity;
                _activity = null!;

                if (entity != null)
                {
                    entity.PropertyChanged -= Activity_PropertyChanged;
                }
            }

            // Only a disposing call marks the item as disposed, so a later Dispose(true) after a
            // Dispose(false) still detaches the handler.
            _disposed = disposing;
            base.Dispose(disposing);
        }

        #endregion IDisposable
    }
}
