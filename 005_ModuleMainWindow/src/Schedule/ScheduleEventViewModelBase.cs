/*
 * Base state for schedule entries: time range, weekdays, device scope, activity template, call
 * profile and redirect target. Setters raise extra change notifications for the computed Timespan,
 * Title and Reason properties so bound views refresh. Changes to the template, the open-diversion
 * flag or the redirect display name call the abstract UpdateStatusText so subclasses rebuild
 * StatusText. Selection from the view is gated by IsUnselectable, while SetSelected bypasses that
 * gate.
 */
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Properties;

namespace ModuleMainWindow.Schedule
{
    public abstract class ScheduleEventViewModelBase : BaseViewModel
    {
        /// <summary>
        /// Null until first assigned, unlike the other string fields, which start as "".
        /// </summary>
        private string _description;

        /// <summary>
        /// An unselectable entry ignores selection from the view; SetSelected still selects it.
        /// </summary>
        public bool IsUnselectable { get; set; }

        public override bool IsSelected
        {
            get => base.IsSelected;
            set
            {
                // Only attempts to select are blocked; deselecting an unselectable entry still
                // goes through.
                if (value && IsUnselectable)
                    return;
                base.IsSelected = value;
            }
        }

        /// <summary>
        /// Writes the base property directly, skipping the IsUnselectable check in the override.
        /// </summary>
        public void SetSelected(bool selected) => base.IsSelected = selected;

        /// <summary>
        /// Both bounds start empty, so Timespan reads "-" until they are set.
        /// </summary>
        private string _startTime = "";

        private string _endTime = "";

        public string Description
        {
            get
            {
                return _description;
            }
            set
            {
                if (_description != value)
                {
                    Set(ref _description, value);
                    // Title is notified as well because derived titles read Description.
                    OnPropertyChanged("Description");
                    OnPropertyChanged("Title");
                }
            }
        }

        public string StartTime
        {
            get
            {
                return _startTime;
            }
            set
            {
                if (_startTime != value)
                {
                    Set(ref _startTime, value);
                    // Timespan and Title both read StartTime, so both are re-announced; EndTime
                    // does the same.
                    OnPropertyChanged("Timespan");
                    OnPropertyChanged("Title");
                }
            }
        }

        public string EndTime
        {
            get
            {
                return _endTime;
            }
            set
            {
                if (_endTime != value)
                {
                    Set(ref _endTime, value);
                    OnPropertyChanged("Timespan");
                    OnPropertyChanged("Title");
                }
            }
        }

        /// <summary>
        /// For "08:00" and "09:00" this gives "08:00-09:00". No formatting or validation is applied
        /// to the strings.
        /// </summary>
        public string Timespan => StartTime+"-"+EndTime;

        private string _redirectNumber = "";

        private string _redirectNumberDisplayName = "";

        /// <summary>
        /// Virtual so subclasses can compute the title; this base version just stores _title.
        /// </summary>
        public virtual string Title
        {
            get { return _title; }
            set { Set(ref _title, value); }
        }

        public IActivityTemplate ActivityTemplate
        {
            get
            {
                return _activityTemplate;
            }
            set
            {
                // The follow-up work runs only when Set reports a change. The status text is
                // rebuilt first so it sees the new Reason; then Reason and Title are announced.
                if (Set(ref _activityTemplate, value))
                {
                    UpdateStatusText();
                    OnPropertyChanged("Reason");
                    OnPropertyChanged("Title");
                }
            }
        } 

        public bool HaveActivityTemplate => ActivityTemplate != null;

        /// <summary>
        /// A plain flag with no change notification, unlike the surrounding properties.
        /// </summary>
        public bool WasInitializedWithActivityTemplate
        {
            get
            {
                return _wasInitializedWithActivityTemplate;
            }
            set { _wasInitializedWithActivityTemplate = value; }
        } 

        /// <summary>
        /// Empty when there is no template or the template has no title.
        /// </summary>
        public string Reason => ActivityTemplate?.Title ?? "";

        public ICallProfile CallProfile
        {
            get
            {
                return _callProfile;
            }
            set
            {
                Set(ref _callProfile, value);
            }
        }

        public bool IsOpenDiversion
        {
            get
            {
                return _isOpenDiversion;
            }
            set
            {
                if (_isOpenDiversion != value)
                {
                    Set(ref _isOpenDiversion, value);
                    // The status wording depends on this flag, so it is rebuilt on every change.
                    UpdateStatusText();
                }
            }
        }

        public bool ForFixedDevices
        {
            get
            {
                return _forFixedDevices;
            }
            set
            {
                if (_forFixedDevices != value)
                {
                    Set(ref _forFixedDevices, value);
                }
            }
        }

        public bool ForMobileDevices
        {
            get
            {
                return _forMobileDevices;
            }
            set
            {
                if (_forMobileDevices != value)
                {
                    Set(ref _forMobileDevices, value);
                }
            }
        }

        public string RedirectNumber
        {
            get
            {
                return _redirectNumber;
            }
            set
            {
                // Changing the number neither refreshes the status text nor the display name;
                // UpdateRedirectNumberDisplayname does the latter.
                if (_redirectNumber != value)
                {
                    Set(ref _redirectNumber, value);
                }
            }
        }

        public bool HaveRedirectNumber => !string.IsNullOrEmpty(_redirectNumber);

        /// <summary>
        /// Falls back in order: stored name, then raw number, then the voicemail resource. With an
        /// empty name and number "123", it returns "123". The setter compares against the stored
        /// field, not this fallback.
        /// </summary>
        public string RedirectNumberDisplayName
        {
            get
            {
                string tmp = _redirectNumberDisplayName;
                if (!string.IsNullOrEmpty(tmp))
                    return tmp;

                tmp = _redirectNumber;
                if (!string.IsNullOrEmpty(tmp))
                    return tmp;

                return Resources.YourVoicemail;
            }
            set
            {
                if (_redirectNumberDisplayName != value)
                {
                    Set(ref _redirectNumberDisplayName, value);
                    UpdateStatusText();
                }
            }
        }

        /// <summary>
        /// Resolves RedirectNumber through the provider. When nothing matches, it clears the stored
        /// name so the getter falls back to the number or voicemail text. The item-specific
        /// destination shows the number itself, and any other destination shows its Title. Each
        /// branch goes through the setter, which rebuilds the status text.
        /// </summary>
        public void UpdateRedirectNumberDisplayname(DiversionDestinationProvider provider)
        {
            var destination = provider.GetDestination(RedirectNumber);
            if (destination == null)
            {
                RedirectNumberDisplayName = "";
                return;
            }

            if (destination == provider.DestinationItemSpecific)
            {
                RedirectNumberDisplayName = RedirectNumber;
                return;
            }

            RedirectNumberDisplayName = destination.Title;
        }

        /// <summary>
        /// False for a fresh instance, since every day flag defaults to false.
        /// </summary>
        public bool HaveAnyDays => Monday || Tuesday || Wednesday || Thursday || Friday || Saturday || Sunday;

        public bool Monday
        {
            get
            {
                return _monday;
            }
            set
            {
                if (_monday != value)
                {
                    Set(ref _monday, value);
                }
            }
        }

        public bool Tuesday
        {
            get
            {
                return _tuesday;
            }
            set
            {
                if (_tuesday != value)
                {
                    Set(ref _tuesday, value);
                }
            }
        }

        public bool Wednesday
        {
            get
            {
                return _wednesday;
            }
            set
            {
                if (_wednesday != value)
                {
                    Set(ref _wednesday, value);
                }
            }
        }

        public bool Thursday
        {
            get
            {
                return _thursday;
            }
            set
            {
                if (_thursday != value)
                {
                    Set(ref _thursday, value);
                }
            }
        }

        public bool Friday
        {
            get
            {
                return _friday;
            }
            set
            {
                if (_friday != value)
                {
                    Set(ref _friday, value);
                }
            }
        }

        public bool Saturday
        {
            get
            {
                return _saturday;
            }
            set
            {
                if (_saturday != value)
                {
                    Set(ref _saturday, value);
                }
            }
        }

        public bool Sunday
        {
            get
            {
                return _sunday;
            }
            set
            {
                if (_sunday != value)
                {
                    Set(ref _sunday, value);
                }
            }
        }

        /// <summary>
        /// New entries target fixed devices but not mobile ones; _forMobileDevices defaults to
        /// false.
        /// </summary>
        private bool _forFixedDevices = true;

        public string StatusText
        {
            // A null assignment reads back as "".
            get { return _statusText ?? ""; }
            set { Set(ref _statusText, value); }
        }


        private string _statusText = "";

        protected ScheduleEventViewModelBase()
        {
        }

        /// <summary>
        /// Called from the ActivityTemplate, IsOpenDiversion and RedirectNumberDisplayName setters,
        /// so implementations must cope with partly filled state.
        /// </summary>
        public abstract void UpdateStatusText();

        private string _title = "";

        private bool _monday;

        private bool _tuesday;

        private bool _wednesday;

        private bool _thursday;

        private bool _friday;

        private bool _saturday;

        private bool _sunday;

        private IActivityTemplate _activityTemplate;

        private bool _wasInitializedWithActivityTemplate;

        private ICallProfile _callProfile;

        private bool _isOpenDiversion;

        private bool _forMobileDevices;
    }
}
