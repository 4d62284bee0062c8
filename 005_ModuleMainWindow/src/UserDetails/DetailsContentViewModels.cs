/*
 * Provides the content view models for the user details area: two with empty load and unload
 * steps, and the activities list. On load, ActivitiesViewModel subscribes to the current user's
 * activity service and starts an asynchronous load. When the service raises ActivitiesLoaded, it
 * rebuilds the Active, Upcoming and Future collections on the UI thread, using each
 * ActivityItemViewModel's category. It also hosts the activity editor: opening the editor hides
 * the list, and closing it shows the list again and starts a fresh load through the user stored in
 * OnLoad.
 */
using Welnolin;
using Welnolin.LanbeNo.DataObjects.Classes;
using ModuleMainWindow.Activities;
using ModuleMainWindow.CommonViews;
using Prism.Commands;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Infrastructure.Properties;

namespace ModuleMainWindow.UserDetails
{
    public class TeamsActivityViewModel : DetailsContentBaseViewModel
    {
        #region methods

        protected override void OnLoad()
        {
        }

        protected override void OnUnload()
        {
        }

        #endregion methods
    }

    public class DevicesViewModel : DetailsContentBaseViewModel
    {
        #region methods

        protected override void OnLoad()
        {
        }

        protected override void OnUnload()
        {
        }

        #endregion methods
    }

    public class ActivitiesViewModel : DetailsContentBaseViewModel, IActivityEditor
    {
        #region fields

        // Colours
        private readonly Brush _activeBrush = new SolidColorBrush(Color.FromRgb(194, 228, 248));

        /// <summary>
        /// These four brushes are passed to every item view model. The future brush uses alpha 128
        /// of 255, which is about half opacity.
        /// </summary>
        private readonly Brush _passedBrush = new SolidColorBrush(Color.FromRgb(108, 110, 109));
        private readonly Brush _upcomingBrush = new SolidColorBrush(Color.FromRgb(255, 255, 255));
        private readonly Brush _futureBrush = new SolidColorBrush(Color.FromArgb(128, 108, 110, 109));

        /// <summary>
        /// Set in OnLoad. ReloadActivities depends on it and throws while it is still null.
        /// </summary>
        private IUser _user;

        private bool _haveActive;
        private bool _haveUpcoming;
        private bool _haveFuture;

        #endregion fields

        #region constructors

        public ActivitiesViewModel()
        {
            // This is a direct cast, so constructing the view model throws if that resource key is
            // missing or does not hold a Color.
            var color = (Color)Application.Current.Resources["ContentItemDefaultActionButtonBackgroundColor"];
            this.CreateActivity = new ContentItemActionButtonViewModel(Resources.ButtonCreateActivityTitle,
                Resources.ButtonCreateActivityDescription, "A",
                color,
                OnCreateActivity, CanCreateActivity);

            // Stays hidden until OnLoad shows it according to the current user's
            // AllowCreateActivities.
            CreateActivity.IsVisible = false;

            EditActivityViewModel = new Activities.ActivityEditViewModel(true);
            // These handlers are attached here and again in OnLoad, after a detach, so each stays
            // attached only once. OnUnload removes them.
            EditActivityViewModel.Opening += EditActivityViewModel_Opening;
            EditActivityViewModel.Closing += EditActivityViewModel_Closing;

            Show();
        }

        #endregion constructors

        #region properties

        public Activities.ActivityEditViewModel EditActivityViewModel { get; }

        private bool CanCreateActivity(object obj)
        {
            // A missing context or user counts as not allowed, because null is not equal to true.
            return Context?.CurrentUser?.AllowCreateActivities == true;
        }

        private void OnCreateActivity(object obj)
        {
            try
            {
                var me = Context?.CurrentUser;
                EditActivityViewModel.CreateActivity(me);
            }
            catch (Exception ex)
            {
                Platform.Current.GetLogWriter("error").Error("Error when starting to create activity for user", ex);
            }
        }

        public void EditActivity(object obj)
        {
            try
            {
                // Any argument that is not an activity item, including null, is thrown and then
                // caught below. It therefore only produces a log entry and never reaches the
                // caller.
                if (!(obj is ContentItemActivityViewModel cav))
                {
                    throw new ArgumentNullException(nameof(obj));
                }

                var me = Context?.CurrentUser;
                EditActivityViewModel.LoadActivityForEdit(me, cav.Activity);
            }
            catch (Exception ex)
            {
                Platform.Current.GetLogWriter("error").Error("Error when starting to create activity for user", ex);
            }
        }

        #endregion

        public ObservableCollection<IViewModel> Active { get; } = new ObservableCollection<IViewModel>();

        public ObservableCollection<IViewModel> Upcoming { get; } = new ObservableCollection<IViewModel>();

        public ObservableCollection<IViewModel> Future { get; } = new ObservableCollection<IViewModel>();

        public ContentItemActionButtonViewModel CreateActivity { get; }

        public bool HaveActive
        {
            get
            {
                return _haveActive;
            }
            set
            {
                Set(ref _haveActive, value);
            }
        }

        public bool HaveUpcoming
        {
            get
            {
                return _haveUpcoming;
            }
            set
            {
                Set(ref _haveUpcoming, value);
            }
        }

        public bool HaveFuture
        {
            get
            {
                return _haveFuture;
            }
            set
            {
                Set(ref _haveFuture, value);
            }
        }

        #region methods

        protected override void OnLoad()
        {
            var user = Context?.CurrentUser ?? throw new InvalidOperationException("Missing user to load");
            _user = user;

            var activityService = user.ActivityService;
            // Detaching first keeps a repeated OnLoad from attaching the same handler twice, which
            // would rebuild the lists twice for each load.
            activityService.ActivitiesLoaded -= ActivityService_ActivitiesLoaded;
            activityService.ActivitiesLoaded += ActivityService_ActivitiesLoaded;
            EditActivityViewModel.Opening -= EditActivityViewModel_Opening;
            EditActivityViewModel.Opening += EditActivityViewModel_Opening;
            EditActivityViewModel.Closing -= EditActivityViewModel_Closing;
            EditActivityViewModel.Closing += EditActivityViewModel_Closing;
            // Fire-and-forget: the loaded activities arrive through ActivitiesLoaded, not as the
            // result of this call.
            activityService.LoadActivitiesAsync().Forget();

            CreateActivity.IsVisible = user.AllowCreateActivities;
            // Whether the command can run depends on the current user, so its state is queried
            // again once the user is known.
            CreateActivity.ClickCommand.RaiseCanExecuteChanged();
        }

        internal void ReloadActivities()
        {
            var user = _user ?? throw new InvalidOperationException("Missing current user to load activities for");
            user.ActivityService.LoadActivitiesAsync().Forget();
        }

        private void ActivityService_ActivitiesLoaded(object sender, ActivitiesLoadedEventArgs e)
        {
            // The service event is not guaranteed to arrive on the UI thread, while the
            // collections are bound to the UI, so the rebuild is marshalled to the UI thread.
            LanbeNoObject.RunOnUiThread(LoadActivities, nameof(ActivityService_ActivitiesLoaded));
        }

        /// <summary>
        /// Rebuilds all three lists from scratch. Because they are cleared first, the Exists checks
        /// below only catch an activity whose ObjectId repeats one already added during this pass,
        /// and the first such activity wins.
        /// </summary>
        private void LoadActivities()
        {
            IsVisible = true;
            HaveActive = HaveUpcoming = HaveFuture = false;

            Active.Clear();
            Upcoming.Clear();
            Future.Clear();

            var activities = _user?.ActivityService.Activities;
            if (activities != null && activities.Any())
            {
                foreach (var activity in activities)
                {
                    if (Exists(Active, activity))
                    {
                        continue;
                    }

                    if (Exists(Upcoming, activity))
                    {
                        continue;
                    }

                    if (Exists(Future, activity))
                    {
                        continue;
                    }

                    var vm = new ActivityItemViewModel(this, activity, _activeBrush, _passedBrush, _upcomingBrush, _futureBrush);

                    // Passed and Unknown activities are dropped, so only current and later
                    // activities are listed. Their freshly created item view models are simply not
                    // added.
                    switch (vm.GetChronologicalCategory())
                    {
                        case ChronoCategory.Unknown:
                            continue;

                        case ChronoCategory.Passed:
                            continue;

                        case ChronoCategory.Active:
                            HaveActive = true;
                            Active.Add(vm);
                            break;

                        case ChronoCategory.Upcoming:
                            HaveUpcoming = true;
                            Upcoming.Add(vm);
                            break;

                        case ChronoCategory.Future:
                            HaveFuture = true;
                            Future.Add(vm);
                            break;
                    }
                }
            }
            else
            {
                // Only a completely empty or missing activity list gets this placeholder, and
                // HaveActive is set so that section shows it. A list whose activities are all
                // passed leaves every section empty.
                HaveActive = true;
                Active.Add(new MissingContentItemViewModel(Resources.UserDetailsNoRegisteredActivities));
            }
        }

        private static bool Exists(ObservableCollection<IViewModel> list, IActivity activity)
        {
            var vm = FindViewModel(list, activity);
            if (vm != null)
            {
                // A match also clears IsStale on the entry that is already listed.
                vm.IsStale = false;
            }

            return vm != null;
        }

        private static IViewModel? FindViewModel(ObservableCollection<IViewModel> list, IActivity activity)
        {
            foreach (var vm in list)
            {
                // ObjectIds are compared case-insensitively, so two IDs that differ only in letter
                // case count as the same activity.
                if (string.Equals(vm.ObjectId, activity.ObjectId, StringComparison.InvariantCultureIgnoreCase))
                {
                    return vm;
                }
            }

            return null;
        }

        protected override void OnUnload()
        {
            EditActivityViewModel.Opening -= EditActivityViewModel_Opening;
            EditActivityViewModel.Closing -= EditActivityViewModel_Closing;

            // Detaching stops the service from rebuilding the lists while the view is unloaded.
            // With no context or user, there is nothing to detach.
            var activityService = Context?.CurrentUser?.ActivityService;
            if (activityService != null)
            {
                activityService.ActivitiesLoaded -= ActivityService_ActivitiesLoaded;
            }
        }

        private void EditActivityViewModel_Opening(object sender, EventArgs e)
        {
            // Hides the list while the editor is open.
            IsVisible = false;
        }

        private void EditActivityViewModel_Closing(object sender, EventArgs e)
        {
            IsVisible = true;
            try
            {
                // Reloading makes a created or edited activity appear. If OnLoad never ran, the
                // missing-user exception is logged here instead of escaping from the event
                // handler.
                ReloadActivities();
            }
            catch (Exception ex)
            {
                Platform.Current.GetLogWriter("error").Error("Error when reloading activities for user", ex);
            }
        }

        #endregion
    }
}
