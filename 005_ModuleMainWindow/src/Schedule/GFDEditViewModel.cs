using System;
using System.Collections.ObjectModel;
using System.Linq;
using Prism.Commands;
using Welnolin;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Properties;

namespace ModuleMainWindow.Schedule
{
    /// <summary>
    /// Editor of a work week's general settings: its name, opening days and hours, and the
    /// diversion (reason, destination, device classes) used while it is closed. Works on the week
    /// as EventItemEditViewModel works on one closing; edits made after Open mark the parent
    /// modified, and only the close command keeps them.
    /// </summary>
    public sealed class GFDEditViewModel : BaseViewModel
    {
        private readonly DiversionDestinationProvider _destinationProvider = new DiversionDestinationProvider();
        private IUser _targetUser;
        private ScheduleViewModel _schedule;
        private string _description;
        private DateTime _startTime;
        private DateTime _endTime;
        private IActivityTemplate _selectedActivityTemplate;
        private DivertDestinationItem _selectedDestination;
        private string _destinationSpecific;
        private bool _openPhone;
        private bool _forFixedDevices;
        private bool _forMobileDevices;
        /// <summary>
        /// Index 0 is Monday through 6 for Sunday, unlike DayOfWeek where Sunday is 0.
        /// </summary>
        private readonly bool[] _days = new bool[7];

        public GFDEditViewModel(bool startOutAsHidden = false)
        {
            // Visibility is set before the commands exist; neither command depends on it.
            if (startOutAsHidden)
                Hide();
            else
                Show();
            // Only the close command keeps the edits; cancel and Close discard them.
            CloseCommand = new DelegateCommand(() => InternalClose(true));
            CancelCommand = new DelegateCommand(() => InternalClose(false));
        }

        public event EventHandler Opening;

        public event EventHandler Closing;

        public DiversionContentScheduleViewModel Parent { get; set; }

        public ScheduleViewModel Schedule => _schedule;

        public DelegateCommand CloseCommand { get; }

        public DelegateCommand CancelCommand { get; }

        public string Description { get => _description; set => SetAndMark(ref _description, value); }

        public DateTime StartTime { get => _startTime; set => SetAndMark(ref _startTime, value); }

        public DateTime EndTime { get => _endTime; set => SetAndMark(ref _endTime, value); }

        public bool Monday { get => _days[0]; set => SetDay(0, value); }
        public bool Tuesday { get => _days[1]; set => SetDay(1, value); }
        public bool Wednesday { get => _days[2]; set => SetDay(2, value); }
        public bool Thursday { get => _days[3]; set => SetDay(3, value); }
        public bool Friday { get => _days[4]; set => SetDay(4, value); }
        public bool Saturday { get => _days[5]; set => SetDay(5, value); }
        public bool Sunday { get => _days[6]; set => SetDay(6, value); }

        public ObservableCollection<IActivityTemplate> ActivityTemplates { get; } = new ObservableCollection<IActivityTemplate>();

        public IActivityTemplate SelectedActivityTemplate
        {
            get => _selectedActivityTemplate;
            set
            {
                if (SetAndMark(ref _selectedActivityTemplate, value))
                    _destinationProvider.EvaluatePossibleDestinations(value);
            }
        }

        public ObservableCollection<DivertDestinationItem> Destinations => _destinationProvider.Destinations;

        public DivertDestinationItem SelectedDestination
        {
            get => _selectedDestination;
            set
            {
                if (SetAndMark(ref _selectedDestination, value))
                    OnPropertyChanged(nameof(DestinationSpecificVisible));
            }
        }

        public bool DestinationSpecificVisible => _selectedDestination?.DestinationType == DivertDestinationType.Specific;

        public string DestinationSpecific { get => _destinationSpecific; set => SetAndMark(ref _destinationSpecific, value); }

        public bool OpenPhone { get => _openPhone; set => SetAndMark(ref _openPhone, value); }

        public bool ForFixedDevices { get => _forFixedDevices; set => SetAndMark(ref _forFixedDevices, value); }

        public bool ForMobileDevices { get => _forMobileDevices; set => SetAndMark(ref _forMobileDevices, value); }

        /// <summary>
        /// Loads the week into the editor; loading does not count as a modification.
        /// </summary>
        public void Open(IUser user, ScheduleViewModel schedule)
        {
            // A null schedule leaves the editor untouched and not shown; a null user throws only
            // once a schedule is given.
            if (schedule == null)
                return;
            _targetUser = user ?? throw new ArgumentNullException(nameof(user));
            _schedule = schedule;
            Activated();
            try
            {
                // While IsInitialized is false the setters below do not mark the parent modified;
                // finally restores it even if loading throws.
                IsInitialized = false;
                Opening?.Invoke(this, EventArgs.Empty);

                ActivityTemplates.Clear();
                ActivityTemplates.AddRange(user.ActivityService.ActivityTemplates);
                // The template is chosen before the destinations are looked up, because it decides
                // which destinations are possible.
                SelectedActivityTemplate = schedule.ActivityTemplate ?? ActivityTemplates.FirstOrDefault();

                Description = schedule.Description;
                // Missing or unparseable times fall back to 08:00 and 16:00 today.
                StartTime = ParseTime(schedule.StartTime, 8);
                EndTime = ParseTime(schedule.EndTime, 16);
                Monday = schedule.Monday;
                Tuesday = schedule.Tuesday;
                Wednesday = schedule.Wednesday;
                Thursday = schedule.Thursday;
                Friday = schedule.Friday;
                Saturday = schedule.Saturday;
                Sunday = schedule.Sunday;
                OpenPhone = schedule.IsOpenDiversion;
                ForFixedDevices = schedule.ForFixedDevices;
                ForMobileDevices = schedule.ForMobileDevices;

                // Dynamic field destinations are loaded and evaluated against the template before
                // the saved number is matched against them.
                _destinationProvider.LoadDynamicFieldDestinations();
                _destinationProvider.EvaluatePossibleDestinations(SelectedActivityTemplate);
                var number = EventItemEditViewModel.CleanAddress(schedule.RedirectNumber);
                // An empty number selects voicemail, a known number its destination, and any other
                // number the specific destination with the number as typed text.
                SelectedDestination = string.IsNullOrEmpty(number)
                    ? _destinationProvider.DestinationItemVoicemail
                    : _destinationProvider.GetDestination(number) ?? _destinationProvider.DestinationItemSpecific;
                DestinationSpecific = SelectedDestination == _destinationProvider.DestinationItemSpecific ? number : "";
            }
            finally
            {
                IsInitialized = true;
            }
            // The editor is shown only after loading is done, so the view never sees half-loaded
            // values.
            Show();
        }

        /// <summary>
        /// Closes without keeping the edits.
        /// </summary>
        public void Close() => InternalClose(false);

        private void InternalClose(bool saveChanges)
        {
            var schedule = _schedule;
            if (saveChanges && schedule != null)
            {
                var template = SelectedActivityTemplate;
                // An empty description falls back to the chosen template's title.
                schedule.Description = string.IsNullOrEmpty(Description) ? template?.Title.OrEmpty() : Description;
                // Times are stored as culture-dependent short time strings and read back by
                // ParseTime; the date part is dropped.
                schedule.StartTime = StartTime.ToShortTimeString();
                schedule.EndTime = EndTime.ToShortTimeString();
                schedule.Monday = Monday;
                schedule.Tuesday = Tuesday;
                schedule.Wednesday = Wednesday;
                schedule.Thursday = Thursday;
                schedule.Friday = Friday;
                schedule.Saturday = Saturday;
                schedule.Sunday = Sunday;
                schedule.ActivityTemplate = template;
                schedule.IsOpenDiversion = OpenPhone;
                schedule.ForFixedDevices = ForFixedDevices;
                schedule.ForMobileDevices = ForMobileDevices;

                var destination = SelectedDestination;
                // No destination saves the same as voicemail: number and display name both empty.
                if (destination == null || destination == _destinationProvider.DestinationItemVoicemail)
                {
                    schedule.RedirectNumber = "";
                    schedule.RedirectNumberDisplayName = "";
                }
                else if (destination == _destinationProvider.DestinationItemSpecific)
                {
                    // The typed number serves as both number and display name.
                    schedule.RedirectNumber = DestinationSpecific.OrEmpty();
                    schedule.RedirectNumberDisplayName = DestinationSpecific.OrEmpty();
                }
                else
                {
                    schedule.RedirectNumber = destination.Destination.OrEmpty();
                    schedule.RedirectNumberDisplayName = destination.Title.OrEmpty();
                }
                schedule.UpdateStatusText();
            }

            // Closing handlers still see Schedule and the edited values; both are cleared only
            // afterwards.
            Closing?.Invoke(this, EventArgs.Empty);
            Hide();
            _destinationProvider.Reset();
            _schedule = null;
            // After closing, setter writes no longer mark the parent modified until the next Open.
            IsInitialized = false;
            Deactivated();
        }

        private static DateTime ParseTime(string time, int defaultHour)
            => DateTime.TryParse(time, out var value) ? value : DateTime.Today.AddHours(defaultHour);

        private void SetDay(int day, bool value)
        {
            if (_days[day] == value)
                return;
            _days[day] = value;
            // The index maps onto the DayOfWeek name that matches the property, e.g. 0 gives
            // (0+1)%7 = 1, Monday, and 6 gives 7%7 = 0, Sunday.
            OnPropertyChanged(((DayOfWeek)((day + 1) % 7)).ToString());
            MarkModified();
        }

        private bool SetAndMark<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // Only a real change marks the week modified; the caller's member name becomes the
            // property name raised.
            if (!Set(ref field, value, propertyName))
                return false;
            MarkModified();
            return true;
        }

        private void MarkModified()
        {
            // Only edits made after Open has finished count as modifications.
            if (IsInitialized)
                Parent?.SetModifiedIfInitialized();
        }
    }
}
