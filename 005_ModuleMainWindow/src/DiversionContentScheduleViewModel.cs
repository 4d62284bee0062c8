/*
 * Drives a screen for editing a list of weekly diversion schedules, each holding a list of event
 * items. On activation it closes the edit forms, resets the UI and reloads from the client. A
 * schema flagged as template is kept aside, and every other schema becomes a ScheduleViewModel
 * with its events. It then reselects the schedule picked before the last save, else the active
 * one, else the first. Property-change handlers on schedules and events mark the screen modified,
 * which rebuilds the error list and refreshes the Save and Revert commands. Saving turns every
 * schedule back into schema objects in one call and then reloads; two interlocked flags keep
 * reload and save from overlapping with themselves.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Welnolin;
using ModuleMainWindow.Schedule;
using Prism.Commands;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;

namespace ModuleMainWindow
{
    /// <summary>
    /// Keeps two lists: Schedules holds only the real schedules in display order, while
    /// AvailableSchedules holds the placeholder plus the same schedules and backs the choice of
    /// active schedule.
    /// </summary>
    public class DiversionContentScheduleViewModel : BaseViewModel
    {
        private readonly LogWriter _log = Platform.Current.GetLogWriter("ContentService")["Schedule"];
        /// <summary>
        /// Placeholder offered when no real schedule is active; it is added only to
        /// AvailableSchedules and never to Schedules, so DoSaveSchedules never sends it.
        /// </summary>
        private readonly ScheduleViewModel NoActiveScheduleViewModel;
        private readonly List<string> _errorMessages = new List<string>();
        private ScheduleViewModel _selectedSchedule;
        /// <summary>
        /// Last schema flagged IsTemplate seen during a load, used by the Add command as the
        /// starting point for new schedules. ResetUi does not clear it, so it lasts until a later
        /// load replaces it.
        /// </summary>
        private Welnolin.LanbeNo.Core.WorkSchedule.Schema _templateSchedule;
        public ObservableCollection<ScheduleViewModel> AvailableSchedules { get; } = new ObservableCollection<ScheduleViewModel>();
        public ObservableCollection<ScheduleViewModel> Schedules { get; } = new ObservableCollection<ScheduleViewModel>();
        /// <summary>
        /// 0 means idle and 1 means a reload is running; CompareExchange lets one reload in, and
        /// any overlapping call returns at once instead of waiting.
        /// </summary>
        private int _isInitializingGuard;
        /// <summary>
        /// Set only after a successful save and consumed by the next reload, so that reload can
        /// return to the same schedule.
        /// </summary>
        private string _lastSelectedScheduleId = "";
        /// <summary>
        /// Same 0/1 scheme as the reload flag, used so a second Save while one is in flight is
        /// ignored.
        /// </summary>
        private int _isSavingGuarg;
        private string _deleteActiveScheduleTitle;
        /// <summary>
        /// At 25 schedules CanAddWeek turns false; an error is raised only above 25, a count that
        /// can still arrive from loaded data.
        /// </summary>
        private const int MaxAllowedWeeks = 25;

        public DiversionContentScheduleViewModel()
        {
            NoActiveScheduleViewModel = new ScheduleViewModel(delegate { return LanbeNo.Ui.Infrastructure.Properties.Resources.NoActiveWorkweek; });

            // Each edit form hides this view when it opens and shows it again when it closes,
            // through the four handlers near the end of the class.
            EditEventViewModel = new EventItemEditViewModel(true);
            EditEventViewModel.Parent = this;
            EditEventViewModel.Opening += OnEditEventViewModel_Opening;
            EditEventViewModel.Closing += OnEditEventViewModel_Closing;

            GFDEditViewModel = new GFDEditViewModel(true);
            GFDEditViewModel.Parent = this;
            GFDEditViewModel.Opening += OnGFDEditViewModel_Opening;
            GFDEditViewModel.Closing += OnGFDEditViewModel_Closing;

            AddScheduleCommand = new DelegateCommand(AddScheduleAsync);
            DeleteScheduleCommand = new DelegateCommand(OnDeleteScheduleCommand);
            // Revert and Save get can-execute predicates, which OnModified re-queries after every
            // change.
            RevertScheduleCommand = new DelegateCommand(OnRevertScheduleCommand, CanRevertSchedule);
            SaveScheduleCommand = new DelegateCommand(OnSaveScheduleCommand, CanSaveSchedule);
            AddEventCommand = new DelegateCommand(AddEventItem);
            RemoveEventCommand = new DelegateCommand(RemoveEventItem);
            EditGfdCommand = new DelegateCommand(OnEditGfd);

            _ = (Color)Application.Current.Resources["ContentItemDefaultActionButtonBackgroundColor"];
            ModuleMainWindowModule.Client.LogonStateChanged += OnClientService_LogonStateChanged;

            Show();
        }

        private void OnClientService_LogonStateChanged(object sender, LogonStateEventArgs e)
        {
            // ResetUi clears collections the view is bound to, so it is run through RunOnUiThread
            // rather than on the event's thread.
            if (e.NewState == LogonState.LoggedOff)
                LanbeNoObject.RunOnUiThread(ResetUi);
        }

        private void OnSchedule_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!(sender is ScheduleViewModel scheduleVM))
                return;

            // Any property change on a schedule counts as an edit, except the two cases below.
            var isModified = true;

            // editformen er åben men ikke initialiseret
            if (GFDEditViewModel.IsActivated && !GFDEditViewModel.IsInitialized)
                isModified = false;

            // Selection is not an edit; a schedule turning selected is routed through
            // SelectSchedule so the others are deselected and SelectedSchedule follows.
            if (e.PropertyName == "IsSelected")
            {
                isModified = false;
                if (scheduleVM.IsSelected)
                    SelectSchedule(scheduleVM);
            }

            if (isModified)
                LanbeNoObject.RunOnUiThread(SetModifiedIfInitialized);
        }

        private void OnEventItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!(sender is EventItemViewModel))
                return;

            var isModified = true;

            // editformen er åben men ikke initialiseret
            if (EditEventViewModel.IsActivated && !EditEventViewModel.IsInitialized)
                isModified = false;

            // Selecting an event only changes the current event and must not enable Save or
            // Revert.
            if (e.PropertyName == "IsSelected")
                isModified = false;

            if (isModified)
                LanbeNoObject.RunOnUiThread(SetModifiedIfInitialized);

        }

        public DelegateCommand AddScheduleCommand { get; }

        public DelegateCommand DeleteScheduleCommand { get; }

        public DelegateCommand EditGfdCommand { get; }

        public DelegateCommand SaveScheduleCommand { get; }

        public DelegateCommand RevertScheduleCommand { get; }

        public DelegateCommand AddEventCommand { get; }

        public DelegateCommand RemoveEventCommand { get; }

        /// <summary>
        /// Only one schedule can be created from an empty list; after that, weeks are added. For
        /// example, with 24 schedules CanAddWeek is true, and with 25 it is false.
        /// </summary>
        public bool CanCreateSchedule => !HaveSchedules;
        public bool CanAddWeek => HaveSchedules && Schedules.Count < MaxAllowedWeeks;

        public bool HaveErrors
        {
            get { return _errorMessages.Any(); }
        }

        public bool HaveSchedules
        {
            get { return Schedules.Any(); }
        }

        public ScheduleViewModel SelectedSchedule
        {
            get { return _selectedSchedule; }
            // Set returns true only when the value really changed, and only then is the derived
            // HaveSelectedSchedule announced.
            set { if (Set(ref _selectedSchedule, value)) OnPropertyChanged(nameof(HaveSelectedSchedule)); }
        }

        public bool HaveSelectedSchedule
        {
            get { return _selectedSchedule != null; }
        }

        public ScheduleViewModel ActiveSchedule
        {
            get
            {
                // Scans AvailableSchedules, not Schedules, so the placeholder can be returned;
                // null comes back only when nothing is flagged active.
                foreach (var schedule in AvailableSchedules)
                {
                    if (schedule.IsActiveSchedule)
                        return schedule;
                }
                return null;
            }
            set
            {
                // Makes the assigned entry the only active one; assigning null clears the flag on
                // every entry.
                foreach (var scheduleVM in AvailableSchedules)
                scheduleVM.IsActiveSchedule = scheduleVM == value;

                OnPropertyChanged();
                // ResetUi clears IsInitialized before it assigns the placeholder here.
                SetModifiedIfInitialized();
            }
        }

        public EventItemEditViewModel EditEventViewModel { get; }

        public GFDEditViewModel GFDEditViewModel { get; }

        public string DeleteCurrentWeekTitle
        {
            get { return _deleteActiveScheduleTitle; }
            set { Set(ref _deleteActiveScheduleTitle, value); }
        }

        protected override void OnActivated()
        {
            try
            {
                // Kept in its own try so a failure while closing the forms still lets the reload
                // run.
                CloseEditForms();
            }
            catch (Exception ex)
            {
                _log.Error("Error when closing open edit forms", ex);
            }

            try
            {
                // The try only covers the work done before the first await inside the reload;
                // later failures end up in the task handed to Forget.
                ReloadAsync().Forget();
            }
            catch (Exception ex)
            {
                _log.Error("Unable to reload schedule data", ex);
            }
        }

        protected override void OnDeactivated()
        {
            ResetUi();
        }

        internal Task ReloadAsync()
        {
            return InternalReloadAsync();
        }

        private async Task InternalReloadAsync()
        {
            // A reload already running wins; this call does nothing.
            if (Interlocked.CompareExchange(ref _isInitializingGuard, 1, 0) == 1)
                return;
            try
            {
                var client = ModuleMainWindowModule.Client;
                // The reset happens before the SupportsSchedules check, so a client without
                // schedule support leaves an empty list with only the placeholder available.
                ResetUi();
                if (!client.SupportsSchedules)
                    return;

                var schedule = await client.GetSchedulesAsync();
                // A null result or null Schemas leaves the reset state and skips the selection
                // step.
                if (schedule?.Schemas != null)
                {
                    foreach (var schema in schedule.Schemas)
                    {
                        if (schema == null)
                            continue;
                        // Template schemas never appear in the list; if several arrive, the last
                        // one is kept. Non-template schemas are added one by one in the order
                        // received.
                        if (schema.IsTemplate)
                            _templateSchedule = schema;
                        else
                            await AddScheduleAsync(schema);
                    }

                    // Each AddScheduleAsync selects the schedule it adds, so after the loop the
                    // last one is selected; this line replaces that by priority: the id saved
                    // before the last save, then the active schedule, then the first.
                    if (!ReselectLastSelectedSchedule() && !SelectActiveSchedule())
                        SelectFirstScheduleIfAny();
                }
            }
            finally
            {
                // Runs on every path, including an unsupported client or a failed fetch, so the
                // screen always leaves the loading state and the guard is released.
                IsInitialized = true;
                Interlocked.Exchange(ref _isInitializingGuard, 0);
            }
        }

        private void ResetUi()
        {
            // Cleared first so that the clearing and the placeholder assignment below do not count
            // as user edits.
            IsInitialized = false;
            SetModified(false);
            Schedules.Clear();
            SelectedSchedule = null;
            AvailableSchedules.Clear();
            // The placeholder is put back first and made active, so the active-schedule choice is
            // never empty after a reset.
            AvailableSchedules.Add(NoActiveScheduleViewModel);
            ActiveSchedule = NoActiveScheduleViewModel;
        }

        public EventItemViewModel SelectedEvent {
            get
            {
                // The current event is the first selected event in the selected schedule; with no
                // selected schedule there is none.
                if (SelectedSchedule != null)
                {
                    foreach (var eventItem in SelectedSchedule.Events)
                    {
                        if (eventItem.IsSelected)
                            return eventItem;
                    }
                }
                return null;
            }
            set
            {
                var scheduleVM = SelectedSchedule;
                if (scheduleVM != null)
                {
                    // Makes the given item the only selected one; null deselects every event.
                    foreach (var eventItem in scheduleVM.Events)
                        eventItem.IsSelected = value != null && value == eventItem;
                }
                OnPropertyChanged();
            }
        }

        public string ErrorMessage
        {
            get
            {
                // Only the first error is shown; an empty string means none.
                return _errorMessages.FirstOrDefault() ?? "";
            }
        }

        private void SelectSchedule(ScheduleViewModel schedule)
        {
            // With a null argument UnselectAllBut leaves every flag as it is, and only
            // SelectedSchedule and the title remain to change below.
            UnselectAllBut(schedule);
            if (schedule != null)
            {
                schedule.SetSelected(true);
                // Formats the delete-button caption from a resource using the schedule's title.
                DeleteCurrentWeekTitle = string.Format(LanbeNo.Ui.Infrastructure.Properties.Resources.DeleteSchedule, schedule.Title);
            }
            SelectedSchedule = schedule;
        }

        private void SelectFirstScheduleIfAny()
        {
            SelectSchedule(Schedules.FirstOrDefault());
        }

        private void OnEditGfd()
        {
            // Passes the current user and the selected schedule, which may be null, to the form.
            GFDEditViewModel.Open(ModuleMainWindowModule.Client.CurrentUser, SelectedSchedule);
            GFDEditViewModel.IsVisible = true;
        }

        private void AddEventItem()
        {
            var scheduleVM = SelectedSchedule;
            if (scheduleVM == null)
                return;

            // A new event copies its weekday flags from the schedule, starts and ends at the
            // default times written as short time strings, and takes the user's first activity
            // template, if any.
            var eventVM = new EventItemViewModel(OnEditEventItem)
            {
                Monday = scheduleVM.Monday,
                Tuesday = scheduleVM.Tuesday,
                Wednesday = scheduleVM.Wednesday,
                Thursday = scheduleVM.Thursday,
                Friday = scheduleVM.Friday,
                Saturday = scheduleVM.Saturday,
                Sunday = scheduleVM.Sunday,
                StartTime = EventItemViewModel.GetDefaultStartTime().ToDateTime().ToShortTimeString(),
                EndTime = EventItemViewModel.GetDefaultEndTime().ToDateTime().ToShortTimeString(),
                ActivityTemplate = ModuleMainWindowModule.Client.CurrentUser.ActivityService.ActivityTemplates.FirstOrDefault()
            };
            eventVM.UpdateStatusText();

            // Added before the editor opens so the form works on an item that is already in the
            // list.
            scheduleVM.Events.Add(eventVM);

            SetModifiedIfInitialized();

            DisplayEditEventItem(eventVM);
        }

        private void OnEditEventItem(EventItemViewModel obj)
        {
            DisplayEditEventItem(obj);
        }

        private void DisplayEditEventItem(EventItemViewModel eventItemVm)
        {
            EditEventViewModel.Open(ModuleMainWindowModule.Client.CurrentUser, eventItemVm);
            EditEventViewModel.IsVisible = true;
        }

        private void RemoveEventItem()
        {
            var scheduleVM = SelectedSchedule;
            if (scheduleVM == null)
                return;
            // Removes the first selected event only.
            foreach (var eventItem in scheduleVM.Events)
            {
                if (eventItem.IsSelected)
                {
                    eventItem.PropertyChanged -= OnEventItem_PropertyChanged;
                    // Leaving the loop right after removing is needed, because continuing to
                    // enumerate a collection that has just been modified throws.
                    scheduleVM.Events.Remove(eventItem);
                    break;
                }
            }
            SetModifiedIfInitialized();
        }

        private async void OnSaveScheduleCommand()
        {
            // A Save pressed while another save is running is ignored.
            if (Interlocked.CompareExchange(ref _isSavingGuarg, 1, 0) == 1)
                return;
            try
            {
                await DoSaveSchedules();
            }
            catch (Exception ex)
            {
                var message = "Error when saving schedules";
                ModuleMainWindowModule.Client.NotificationService.Error(message);
                _log.Error(message, ex);
            }
            finally
            {
                // Released in finally so that a failed save does not block all later saves.
                Interlocked.Exchange(ref _isSavingGuarg, 0);
            }
        }

        /// <summary>
        /// Reads the time strings written by the UI. For example, "17:30" parses directly as a
        /// TimeSpan; "5:30 PM" fails that, parses as a DateTime, and yields 17:30 from its
        /// TimeOfDay; text that parses neither way becomes 00:00.
        /// </summary>
        private static TimeSpan TryParseTime(string t)
        {
            if (TimeSpan.TryParse(t, out var parsed))
                return parsed;
            if (DateTime.TryParse(t, out var parsedDateTime))
                return parsedDateTime.TimeOfDay;
            return TimeSpan.Zero;
        }

        private async Task DoSaveSchedules()
        {
            var schemaList = new List<Welnolin.LanbeNo.Core.WorkSchedule.Schema>();
            // Order is rebuilt from list position starting at 1, so the saved order always matches
            // what the user sees.
            var order = 0;
            foreach (var schedule in Schedules)
            {
                var schema = new Welnolin.LanbeNo.Core.WorkSchedule.Schema
                {
                    Id = string.IsNullOrEmpty(schedule.ObjectId) ? Guid.NewGuid().ToString() : schedule.ObjectId, 
                    Order = ++order,
                    Name = schedule.Description.AtmostOrEmpty(40),
                    Active = schedule.IsActiveSchedule,
                    PABXCode = schedule.HaveActivityTemplate ? schedule.ActivityTemplate.PabxCode : 0,
                    CallProfileId = schedule.CallProfile?.ObjectId,
                    RedirectNumber = schedule.RedirectNumber,
                    OpenTime = TryParseTime(schedule.StartTime),
                    CloseTime = TryParseTime(schedule.EndTime),
                    Flags = (schedule.IsOpenDiversion == false ? Welnolin.LanbeNo.Core.WorkSchedule.SchemaFlag.Close : Welnolin.LanbeNo.Core.WorkSchedule.SchemaFlag.Open)
                            | (schedule.ForFixedDevices == false ? 0 : Welnolin.LanbeNo.Core.WorkSchedule.SchemaFlag.FixedDevices)
                            | (schedule.ForMobileDevices == false ? 0 : Welnolin.LanbeNo.Core.WorkSchedule.SchemaFlag.MobileDevices)
                };

                // Ticked weekdays are written Monday to Sunday as Weekday objects.
                var days = new List<Welnolin.LanbeNo.Core.WorkSchedule.Weekday>();
                if (schedule.Monday)
                    days.Add(new Welnolin.LanbeNo.Core.WorkSchedule.Weekday { Id = DayOfWeek.Monday });
                if (schedule.Tuesday)
                    days.Add(new Welnolin.LanbeNo.Core.WorkSchedule.Weekday { Id = DayOfWeek.Tuesday });
                if (schedule.Wednesday)
                    days.Add(new Welnolin.LanbeNo.Core.WorkSchedule.Weekday { Id = DayOfWeek.Wednesday });
                if (schedule.Thursday)
                    days.Add(new Welnolin.LanbeNo.Core.WorkSchedule.Weekday { Id = DayOfWeek.Thursday });
                if (schedule.Friday)
                    days.Add(new Welnolin.LanbeNo.Core.WorkSchedule.Weekday { Id = DayOfWeek.Friday });
                if (schedule.Saturday)
                    days.Add(new Welnolin.LanbeNo.Core.WorkSchedule.Weekday { Id = DayOfWeek.Saturday });
                if (schedule.Sunday)
                    days.Add(new Welnolin.LanbeNo.Core.WorkSchedule.Weekday { Id = DayOfWeek.Sunday });

                schema.Days = days;

                var closings = new List<Welnolin.LanbeNo.Core.WorkSchedule.Close>();
                foreach (var ev in schedule.Events)
                {
                    // Each event becomes a Close entry using the same flag rules as its schedule;
                    // a missing template gives PABX code 0.
                    var close = new Welnolin.LanbeNo.Core.WorkSchedule.Close
                    {
                        Name = ev.Description,
                        PABXCode = ev.ActivityTemplate?.PabxCode ?? 0,
                        CallProfileId = ev.CallProfile?.ObjectId,
                        RedirectNumber = ev.RedirectNumber,
                        FromTime = TryParseTime(ev.StartTime),
                        ToTime = TryParseTime(ev.EndTime),
                        Flags = (ev.IsOpenDiversion == false ? Welnolin.LanbeNo.Core.WorkSchedule.SchemaFlag.Close : Welnolin.LanbeNo.Core.WorkSchedule.SchemaFlag.Open)
                            | (ev.ForFixedDevices == false ? 0 : Welnolin.LanbeNo.Core.WorkSchedule.SchemaFlag.FixedDevices)
                            | (ev.ForMobileDevices == false ? 0 : Welnolin.LanbeNo.Core.WorkSchedule.SchemaFlag.MobileDevices)
                    };

                    // Unlike the schedule's Weekday objects, event days are stored as plain
                    // DayOfWeek values.
                    var evDays = new List<DayOfWeek>();
                    if (ev.Monday)
                        evDays.Add(DayOfWeek.Monday);
                    if (ev.Tuesday)
                        evDays.Add(DayOfWeek.Tuesday);
                    if (ev.Wednesday)
                        evDays.Add(DayOfWeek.Wednesday);
                    if (ev.Thursday)
                        evDays.Add(DayOfWeek.Thursday);
                    if (ev.Friday)
                        evDays.Add(DayOfWeek.Friday);
                    if (ev.Saturday)
                        evDays.Add(DayOfWeek.Saturday);
                    if (ev.Sunday)
                        evDays.Add(DayOfWeek.Sunday);
                    close.Days = evDays;
                    closings.Add(close);
                }

                schema.Closings = closings;

                schemaList.Add(schema);
            }

            // Holds only the schedules from Schedules; the template schema read at load is not
            // part of that list, so it is not sent.
            var scheduleObject = new Welnolin.LanbeNo.Core.WorkSchedule
            {
                Schemas = schemaList
            };


            try
            {
                var error = await ModuleMainWindowModule.Client.SaveSchedulesAsync(scheduleObject);
                // A null or empty reply means success.
                if (string.IsNullOrEmpty(error))
                {
                    // The selection is remembered before the reload, because the reload resets the
                    // UI and would otherwise lose it.
                    StoreSelectedSchedule();
                    _log.Info("Successfully saved modified workschedule");
                    ModuleMainWindowModule.Client.NotificationService.Info("Workschedule saved successfully!!");
                    // The reload rebuilds the list from the server and clears the modified state;
                    // it is not awaited, so the save flag is released while it may still be
                    // running.
                    InternalReloadAsync().Forget();
                }
                else
                {
                    var message = "Failed to save modified workschedule: [" + error + "]";
                    _log.Error(message);
                    // On failure the screen stays modified, so the user can correct it and save
                    // again.
                    ModuleMainWindowModule.Client.NotificationService.Error(message);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the save call are logged here and not rethrown, so the outer
                // catch in OnSaveScheduleCommand only sees failures from building the schemas.
                _log.Error("Error when saving schedules", ex);
            }
        }

        private void StoreSelectedSchedule()
        {
            var selectedSchedule = SelectedSchedule;
            if (selectedSchedule== null)
            {
                _lastSelectedScheduleId = "";
                return;
            }
            _lastSelectedScheduleId = selectedSchedule.ObjectId;

        }

        private bool SelectActiveSchedule()
        {
            foreach (var schedule in Schedules)
            {
                if (schedule.IsActiveSchedule)
                {
                    SelectSchedule(schedule);
                    return true;
                }
            }
            return false;
        }

        private bool ReselectLastSelectedSchedule()
        {
            var stored = _lastSelectedScheduleId;
            // Cleared before use so the saved id applies to one reload only; a later revert falls
            // back to the active or first schedule.
            _lastSelectedScheduleId = "";
            return SelectScheduleWithId(stored);
        }

        private bool SelectScheduleWithId(string scheduleObjectId)
        {
            // An empty id never matches.
            if (string.IsNullOrEmpty(scheduleObjectId))
                return false;

            foreach (var schedule in Schedules)
            {
                if (schedule.ObjectId == scheduleObjectId)
                {
                    SelectSchedule(schedule);
                    return true;
                }
            }
            return false;
        }

        private bool CanSaveSchedule()
        {
            // For example, with 26 schedules loaded the size error keeps Save disabled even after
            // edits, until enough are deleted.
            return IsModified && !HaveErrors;
        }

        private async void OnRevertScheduleCommand()
        {
            try
            {
                // Reloading throws away all unsaved edits and restores what the server holds.
                await ReloadAsync();
                ModuleMainWindowModule.Client.NotificationService.Info("Configuration reverted to unmodified state..");
            }
            catch (Exception ex)
            {
                var message = "Error when rverting schema configuration";
                ModuleMainWindowModule.Client.NotificationService.Error(message);
                _log.Error(message, ex);
            }
        }

        private bool CanRevertSchedule()
        {
            return IsModified;
        }

        private void OnDeleteScheduleCommand()
        {
            var scheduleVM = SelectedSchedule;
            if (scheduleVM == null)
                return;
            // Nothing changes if the schedule is not in the list.
            if (Schedules.Remove(scheduleVM))
            {
                // Renumbers the schedules that remain; deleting the second of three leaves orders
                // 1 and 2.
                var order = 1;
                foreach (var vm in Schedules)
                    vm.Order = order++;
                SelectFirstScheduleIfAny();
                // This check must run before the removal below, because ActiveSchedule scans
                // AvailableSchedules and would no longer find the deleted entry.
                if (ActiveSchedule == scheduleVM)
                    ActiveSchedule = NoActiveScheduleViewModel;
                AvailableSchedules.Remove(scheduleVM);

                OnPropertyChanged(nameof(HaveSchedules));
                OnPropertyChanged(nameof(CanCreateSchedule));
                OnPropertyChanged(nameof(CanAddWeek));
                SetModifiedIfInitialized();
            }
        }

        private async void AddScheduleAsync()
        {
            Welnolin.LanbeNo.Core.WorkSchedule.Schema schemaObject = null;
            // Without a template, the new schedule is built from a schema that sets only OpenTime
            // and CloseTime; with one, the same template instance is passed on.
            if (_templateSchedule == null)
            {
                schemaObject = new Welnolin.LanbeNo.Core.WorkSchedule.Schema
                {
                    CloseTime = TimeSpan.FromHours(8),
                    OpenTime = TimeSpan.FromHours(17)
                };
            }
            else
            {
                schemaObject = _templateSchedule;
            }
            await AddScheduleAsync(schemaObject);
        }
        private async Task AddScheduleAsync(Welnolin.LanbeNo.Core.WorkSchedule.Schema schemaObject)
        {

            try
            {
                // A new destination provider is loaded for each schedule and shared with that
                // schedule's events, so redirect numbers can be shown with their display names.
                var destinationProvider = new DiversionDestinationProvider();
                destinationProvider.LoadDynamicFieldDestinations();

                // Order count + 1 appends the new schedule after the existing ones.
                var scheduleVM = new ScheduleViewModel(null)
                {
                    Order = Schedules.Count + 1
                };
                await scheduleVM.InitializeAsync(schemaObject, destinationProvider);
                await InitializeEventsAsync(scheduleVM, schemaObject.Closings, destinationProvider);
                // Subscribed only after initialization, so the property changes raised while the
                // schedule and its events are filled in never reach OnSchedule_PropertyChanged.
                scheduleVM.PropertyChanged += OnSchedule_PropertyChanged;

                AvailableSchedules.Add(scheduleVM);
                Schedules.Add(scheduleVM);
                SelectSchedule(scheduleVM);
                // Assigning ActiveSchedule also clears the active flag on every other entry.
                if (scheduleVM.IsActiveSchedule)
                    ActiveSchedule = scheduleVM;

                OnPropertyChanged(nameof(HaveSchedules));
                OnPropertyChanged(nameof(CanCreateSchedule));
                OnPropertyChanged(nameof(CanAddWeek));
                // During a reload IsInitialized is still false here, because ResetUi cleared it.
                SetModifiedIfInitialized();

                EvaluateMaxAllowedSchedules();
            }
            catch (Exception ex)
            {
                // On failure the schedule is not added to either list; the user is notified and
                // the loop in the reload moves on.
                const string message = "Error when loading schedule";
                _log.Error(message, ex);
                ModuleMainWindowModule.Client.NotificationService.Error(message);
            }
        }

        private void EvaluateSchemaConfiguration()
        {
        }

        private void EvaluateMaxAllowedSchedules()
        {
            // For example, 26 schedules produce this message; 25 do not.
            if (Schedules.Count > MaxAllowedWeeks)
                _errorMessages.Add($"You should only be able to have at most {MaxAllowedWeeks} schedules, but you currently have {Schedules.Count}. Please remove some!");
        }

        private async Task InitializeEventsAsync(ScheduleViewModel scheduleViewModel,
            IEnumerable<Welnolin.LanbeNo.Core.WorkSchedule.Close> closings, DiversionDestinationProvider destinationProvider)
        {
            // A schema without closings gives a schedule with no events.
            if (closings == null || !closings.Any())
                return;

            foreach (var closed in closings)
            {
                var evVM = new EventItemViewModel(OnEditEventItem)
                {
                    Description = closed.Name.OrEmpty(),
                    StartTime = closed.FromTime.ToDateTime().ToShortTimeString(),
                    EndTime = closed.ToTime.ToDateTime().ToShortTimeString(),
                    IsOpenDiversion = closed.Flags.HasFlag(Welnolin.LanbeNo.Core.WorkSchedule.SchemaFlag.Open),
                    ForMobileDevices = closed.Flags.HasFlag(Welnolin.LanbeNo.Core.WorkSchedule.SchemaFlag.MobileDevices),
                    ForFixedDevices = closed.Flags.HasFlag(Welnolin.LanbeNo.Core.WorkSchedule.SchemaFlag.FixedDevices)
                };

                // The activity template is looked up by the closing's PABX code, one awaited call
                // per closing; when none is found the event keeps its default.
                var template = await ModuleMainWindowModule.Client.CurrentUser.ActivityService.LoadActivityTemplateAsync(closed.PABXCode);
                if (template != null)
                    evVM.ActivityTemplate = template;

                if (closed.CallProfileId != null)
                {
                    var profiles = ModuleMainWindowModule.Client.CurrentUser.CallProfileService.CallProfiles;
                    if (profiles != null)
                        evVM.CallProfile = profiles.FirstOrDefault(profile => profile.ObjectId == closed.CallProfileId);
                }

                evVM.RedirectNumber = closed.RedirectNumber.OrEmpty();
                // Runs after RedirectNumber is set, so the display name is resolved from the
                // stored number.
                evVM.UpdateRedirectNumberDisplayname(destinationProvider);
                foreach (var weekday in closed.Days)
                {
                    // Each listed day switches on the matching weekday flag; days that are not
                    // listed stay false.
                    switch (weekday)
                    {
                        case DayOfWeek.Monday: { evVM.Monday = true; break; }
                        case DayOfWeek.Tuesday: { evVM.Tuesday = true; break; }
                        case DayOfWeek.Wednesday: { evVM.Wednesday = true; break; }
                        case DayOfWeek.Thursday: { evVM.Thursday = true; break; }
                        case DayOfWeek.Friday: { evVM.Friday = true; break; }
                        case DayOfWeek.Saturday: { evVM.Saturday = true; break; }
                        case DayOfWeek.Sunday: { evVM.Sunday = true; break; }
                    }
                }

                evVM.UpdateStatusText();
                // Subscribed after the event is fully filled, so loading it does not mark the
                // screen modified.
                evVM.PropertyChanged += OnEventItem_PropertyChanged;
                scheduleViewModel.Events.Add(evVM);
            }
        }

        private void UnselectAllBut(ScheduleViewModel schedule)
        {
            foreach (var scheduleVM in Schedules)
            {
                // Deselects every schedule except the given one.
                if (schedule != null && schedule != scheduleVM)
                    scheduleVM.SetSelected(false);
            }
        }

        private void OnEditEventViewModel_Opening(object sender, EventArgs e)
        {
            // The list view is hidden while an edit form covers it and shown again when the form
            // closes.
            Hide();
        }

        private void OnEditEventViewModel_Closing(object sender, EventArgs e)
        {
            Show();
        }

        private void OnGFDEditViewModel_Opening(object sender, EventArgs e)
        {
            Hide();
        }

        private void OnGFDEditViewModel_Closing(object sender, EventArgs e)
        {
            Show();
        }

        protected override void OnModified()
        {
            base.OnModified();
            // The error list is rebuilt from scratch on every change, so errors that no longer
            // apply, such as an excess of schedules after deletions, disappear.
            _errorMessages.Clear();
            EvaluateMaxAllowedSchedules();
            EvaluateSchemaConfiguration();
            OnPropertyChanged(nameof(ErrorMessage));
            OnPropertyChanged(nameof(HaveErrors));
            // The commands are re-queried so Save and Revert follow IsModified and HaveErrors.
            SaveScheduleCommand?.RaiseCanExecuteChanged();
            RevertScheduleCommand?.RaiseCanExecuteChanged();
        }

        private void CloseEditForms()
        {
            // Both forms are closed when the screen becomes active, so it never reopens with a
            // stale editor on top.
            EditEventViewModel.Close();
            GFDEditViewModel.Close();
        }
    }
}
