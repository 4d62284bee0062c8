/*
 * Backs a dialog that creates a new activity button from an activity template or edits an existing
 * one, and holds every editable value as a bindable property. CreateFromActivityTemplate or
 * EditActivityButton fills the view model. Loading a template rebuilds the return-time types,
 * destinations and call profiles and applies the template's defaults; the edit path then
 * overwrites those defaults with the button's stored values. Several setters trigger load methods
 * (template, return time type, destination, redirect number), so the order of assignments matters.
 * CreateCommand sends the values either to the user's activity button service or to the edited
 * button. Close, Cancel or a logoff hides the dialog and resets the state so the next opening
 * starts from scratch.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using Welnolin;
using ModuleMainWindow.CallWindow2;
using Prism.Commands;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Infrastructure.Properties;
using ReturnTimeType = LanbeNo.Ui.Infrastructure.ReturnTimeType;

namespace ModuleMainWindow.Activities
{
    /// <summary>
    /// Close resets the state through Uninitialize instead of the instance being discarded, so one
    /// instance can serve several openings. Dispose detaches it from the client's logon event.
    /// </summary>
    public sealed class ActivityButtonEditViewModel :
        BaseViewModel,
        IActivityButtonEditViewModel
    {
        private bool _disposed;
        private readonly LogWriter _log;
        /// <summary>
        /// Holds the user's phone-number dynamic fields as AddToMenu destinations. They are kept
        /// apart from Destinations so they can be found and removed again before a reload.
        /// </summary>
        private readonly List<DivertDestinationItem> _dynamicFieldDestinationItems = new List<DivertDestinationItem>();
        private IActivityTemplate _selectedActivityTemplate;
        private IActivityButton _activityButton;
        private string _viewTitle;
        private string _buttonName;
        /// <summary>
        /// Null in these nullable backing fields means not assigned since the last Uninitialize.
        /// The public getters report null as false or 0, but UpdateButton's validation checks
        /// HasValue on _openPhone and _returnsInMinutes.
        /// </summary>
        private bool? _openPhoneEnabled;
        private bool? _openPhone;
        /// <summary>
        /// Copies the template's AllowOpenPhone and has no public property. It gates OpenPhone in
        /// EditActivityButton and in EvaluateDestinationEnabled.
        /// </summary>
        private bool? _openPhoneAllowed;
        private bool? _returnsInMinutesEnabled;
        private int? _returnsInMinutes;
        private bool? _returnTimeEnabled;
        private DateTime? _returnTime;
        private bool _isCallProfilesEnabled = true;
        private bool _isCallProfileVisible = true;
        private bool? _deviceClassesEnabled;
        private bool? _forFixedDevices;
        private bool? _forMobileDevices;
        private ReturnTimeTypeViewModel _selectedReturnTimeType;
        private bool? _destinationEnabled;
        private DivertDestinationItem _selectedDestination;
        private bool? _redirectNumberEnabled;
        private string _redirectNumber;
        /// <summary>
        /// _dynamicFieldsLoaded means _dynamicFieldDestinationItems has been built for this cycle;
        /// _dynamicFieldsAdded means those items are already in Destinations. Both are reset
        /// together so LoadPossibleDestinations adds the items only once.
        /// </summary>
        private bool _dynamicFieldsLoaded;
        private bool _dynamicFieldsAdded;
        /// <summary>
        /// These are created once in the constructor and reused, so Destinations.Contains and
        /// Remove can find them by reference across reloads.
        /// </summary>
        private readonly DivertDestinationItem _destinationItemVoicemail;
        private readonly DivertDestinationItem _destinationItemSpecific;
        /// <summary>
        /// This menu entry has no call profile. It is always first in CallProfiles and is the
        /// fallback selection, and its null CallProfile is what create and update send when it is
        /// selected.
        /// </summary>
        private readonly CallProfileViewModel _defaultCallProfileMenuItem;
        private CallProfileViewModel _selectedCallProfile;

        public ObservableCollection<CallProfileViewModel> CallProfiles { get; } = new ObservableCollection<CallProfileViewModel>();

        /// <summary>
        /// Both open paths raise Opening before template loading begins. Close raises Closing
        /// before the state is cleared, so handlers still see the values.
        /// </summary>
        public event EventHandler Opening;
        public event EventHandler Closing;

        public ObservableCollection<IActivityTemplate> ActivityTemplates { get; } = new ObservableCollection<IActivityTemplate>();
        public ObservableCollection<ReturnTimeTypeViewModel> ReturnTimeTypes { get; } = new ObservableCollection<ReturnTimeTypeViewModel>();

        public ObservableCollection<DivertDestinationItem> Destinations { get; } = new ObservableCollection<DivertDestinationItem>();

        /// <summary>
        /// initiateAsHidden only chooses the initial visibility; both open methods call Show again
        /// at their end.
        /// </summary>
        public ActivityButtonEditViewModel(bool initiateAsHidden = false)
        {
            _log = Platform.Current.GetLogWriter("UI")["ActivityButtonEditor"];
            if (_log.IsVerboseEnabled) _log.Verbose("Initializing");

            if (initiateAsHidden)
            {
                Hide();
            }
            else
            {
                Show();
            }

            CreateCommand = new DelegateCommand(OnCreateCommand, CanExecuteCreateCommand);
            CancelCommand = new DelegateCommand(OnCancelCommand);

            _destinationItemVoicemail = new DivertDestinationItem
            {
                Title = Resources.DivertDestinationVoicemail,
                DestinationType = DivertDestinationType.Voicemail
            };
            _destinationItemSpecific = new DivertDestinationItem
            {
                Title = Resources.DivertDestinationSpecific,
                DestinationType = DivertDestinationType.Specific
            };

            // This is only the initial value. LoadSelectedActivityTemplate later replaces it with
            // the template's AllowSetDeviceClasses.
            _deviceClassesEnabled = ModuleMainWindowModule.Client.CurrentUser?.SupportsDeviceClassForwarding ?? false;
            _defaultCallProfileMenuItem = new CallProfileViewModel("Standard", null);
            // Dispose removes this subscription; until then the client's event holds a reference
            // to this instance.
            ModuleMainWindowModule.Client.LogonStateChanged += Client_LogonStateChanged;
            if (_log.IsVerboseEnabled) _log.Verbose("Initialized");
        }

        /// <summary>
        /// The event can arrive on any thread, so Close is marshalled to the UI thread. Only a
        /// visible dialog is closed on logoff.
        /// </summary>
        private void Client_LogonStateChanged(object sender, LogonStateEventArgs e)
        {
            if (e.NewState == LogonState.LoggedOff &&
                IsVisible)
            {
                LanbeNoObject.RunOnUiThread(Close, "Client_LogonStateChanged");
            }
        }

        /// <summary>
        /// Returns true, so the command never disables the button. Incomplete input is rejected
        /// inside CreateButton and UpdateButton, which return without showing any message.
        /// </summary>
        private bool CanExecuteCreateCommand()
        {
            return true;
        }

        /// <summary>
        /// Only EditActivityButton sets _activityButton, and Uninitialize clears it, so its
        /// presence decides between the create and update paths.
        /// </summary>
        private void OnCreateCommand()
        {
            if (_activityButton == null)
            {
                CreateButton();
            }
            else
            {
                UpdateButton();
            }
        }

        /// <summary>
        /// This is async void because a command starts it. After validation, the dialog closes only
        /// on success. A rejected result logs a warning and shows the status description, and an
        /// exception is only logged. ConfigureAwait(true) keeps the continuation on the UI context,
        /// so Close and the message properties are touched on that thread.
        /// </summary>
        private async void CreateButton()
        {
            if (!HaveValidValuesForCreate())
            {
                return;
            }
            var button = ModuleMainWindowModule.Client.CurrentUser?.ActivityButtonService;
            if (button == null)
            {
                return;
            }

            // Only the hour and minute of ReturnTime are sent, as a time of day: 14:55 on any date
            // becomes 14:55:00. With no ReturnTime the value is TimeSpan.Zero.
            var returnTime = TimeSpan.Zero;
            if (_returnTime.HasValue)
            {
                var rt = _returnTime.Value;
                returnTime = new TimeSpan(0, rt.Hour, rt.Minute, 0);
            }
            try
            {
                // At least one device class is always sent: when neither box is checked, the
                // button is created for fixed devices.
                bool fixedDevices = ForFixedDevices;
                bool mobileDevices = ForMobileDevices;
                if (!fixedDevices && !mobileDevices)
                {
                    fixedDevices = true;
                }

                var result = await button.CreateActivityButtonAsync(
                    _buttonName,
                    _selectedActivityTemplate,
                    _selectedReturnTimeType.ReturnTimeType,
                    _openPhone.GetValueOrDefault(),
                    _returnsInMinutes.GetValueOrDefault(),
                    returnTime,
                    RedirectNumberForSelectedDestination(),
                    _subject,
                    fixedDevices,
                    mobileDevices,
                    SelectedCallProfile?.CallProfile).ConfigureAwait(true);
                if (result.Success)
                {
                    Close();
                }
                else
                {
                    // The dialog stays open so the user can correct values and retry.
                    _log.Warn("Failed to create quickbutton " + result.Result.StatusDescription);
                    SetInformationMessage(MessageInfoLevel.Error, result.Result.StatusDescription);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged only: the dialog stays open and no message is shown.
                _log.Error("Exception trying to create new ActivityButton", ex);
            }
        }

        /// <summary>
        /// Create needs a name, a template and a return time type; every other value falls back to
        /// a default in CreateButton. A failure returns without setting a message, while success
        /// clears any earlier error.
        /// </summary>
        private bool HaveValidValuesForCreate()
        {
            if (string.IsNullOrEmpty(_buttonName) ||
                _selectedActivityTemplate == null ||
                _selectedReturnTimeType == null)
            {
                return false;
            }
            ClearInformationMessage();
            return true;
        }

        /// <summary>
        /// Follows the same flow as CreateButton but is validated by HaveValidValuesForUpdate and
        /// sent through the edited button's own UpdateAsync. Only success closes the dialog.
        /// </summary>
        private async void UpdateButton()
        {
            if (!HaveValidValuesForUpdate())
            {
                return;
            }

            try
            {
                bool fixedDevices = ForFixedDevices;
                bool mobileDevices = ForMobileDevices;
                if (!fixedDevices && !mobileDevices)
                {
                    fixedDevices = true;
                }

                // UpdateAsync takes the return time type as two flags. UntilFurtherNotice sets the
                // first and NextWorkingDay the second; AddMinutes and AbsoluteTime leave both
                // false and rely on _returnTime and the minutes.
                var returnTimeType = _selectedReturnTimeType.ReturnTimeType;
                var result = await _activityButton.UpdateAsync(
                    _selectedActivityTemplate,
                    _buttonName,
                    _openPhone.GetValueOrDefault(),
                    returnTimeType == ReturnTimeType.UntilFurtherNotice,
                    returnTimeType == ReturnTimeType.NextWorkingDay,
                    _returnTime,
                    _returnsInMinutes.GetValueOrDefault(),
                    RedirectNumberForSelectedDestination(),
                    _subject,
                    fixedDevices,
                    mobileDevices,
                    SelectedCallProfile?.CallProfile).ConfigureAwait(true);
                if (result.Success)
                {
                    ClearInformationMessage();
                    Close();
                }
                else
                {
                    SetInformationMessage(MessageInfoLevel.Error, result.Result.StatusDescription);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Exception while trying to update activity button", ex);
            }
        }

        /// <summary>
        /// The order matters. Closing fires while the values are still present, then the view is
        /// hidden, and only then is the state cleared and the edited button's handler removed.
        /// </summary>
        public void Close()
        {
            Closing?.Invoke(this, EventArgs.Empty);
            Hide();
            Uninitialize();
        }

        /// <summary>
        /// The number sent depends on the destination type. A dynamic field sends its stored
        /// value, voicemail sends null, and Specific (or no destination) sends the typed number.
        /// </summary>
        private string RedirectNumberForSelectedDestination()
        {
            switch (_selectedDestination?.DestinationType)
            {
                case DivertDestinationType.AddToMenu:
                    return _selectedDestination.Destination;
                case DivertDestinationType.Voicemail:
                    return null;
                default:
                    return _redirectNumber;
            }
        }

        /// <summary>
        /// Stricter than create: a destination must be selected, and _openPhone and
        /// _returnsInMinutes must have been assigned since the last reset. A null backing field
        /// fails here even though the getters would show false or 0.
        /// </summary>
        private bool HaveValidValuesForUpdate()
        {
            return !string.IsNullOrEmpty(_buttonName) &&
                   _selectedDestination != null &&
                   _selectedActivityTemplate != null &&
                   _selectedReturnTimeType != null &&
                   _openPhone.HasValue &&
                   _returnsInMinutes.HasValue;
        }

        private void OnCancelCommand()
        {
            Close();
        }

        #region Properties

        /// <summary>
        /// Subject is sent unchanged on both create and update. SubjectPermissions comes from the
        /// current user for new buttons and from the button when editing.
        /// </summary>
        private string _subject;
        private PropertyPermission _subjectPermissions;
        private string _infoMessage;
        private MessageInfoLevel _infoMessageLevel;
        private string _createCommandTitle;

        public string Subject
        {
            get => _subject;
            set
            {
                if (_subject == value) return;
                _subject = value;
                OnPropertyChanged();
            }
        }

        public PropertyPermission SubjectPermissions
        {
            get => _subjectPermissions;
            set
            {
                if (_subjectPermissions == value) return;
                _subjectPermissions = value;
                OnPropertyChanged();
            }
        }

        public string ViewTitle
        {
            get => _viewTitle;
            set
            {
                if (_viewTitle == value) return;
                _viewTitle = value;
                OnPropertyChanged();
            }
        }

        public bool ViewTitleReturnVisible => false;

        public string ButtonName
        {
            get => _buttonName;
            set
            {
                if (_buttonName == value) return;
                _buttonName = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Compared by reference. UpdateCallProfiles builds new items on every template load; only
        /// the default item is reused.
        /// </summary>
        public CallProfileViewModel SelectedCallProfile
        {
            get => _selectedCallProfile;
            set
            {
                if (!ReferenceEquals(_selectedCallProfile, value))
                {
                    _selectedCallProfile = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool IsCallProfileEnabled
        {
            get => _isCallProfilesEnabled;
            set
            {
                if (_isCallProfilesEnabled != value)
                {
                    _isCallProfilesEnabled = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool IsCallProfileVisible
        {
            get => _isCallProfileVisible;
            set
            {
                if (_isCallProfileVisible != value)
                {
                    _isCallProfileVisible = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// The field is stored before LoadSelectedActivityTemplate runs. When that method assigns
        /// the same template back through this setter, the reference check returns at once and the
        /// recursion stops. Setting null only stores null and loads nothing.
        /// </summary>
        public IActivityTemplate SelectedActivityTemplate
        {
            get => _selectedActivityTemplate;
            set
            {
                if (ReferenceEquals(_selectedActivityTemplate, value)) return;
                _selectedActivityTemplate = value;
                if (value != null)
                {
                    LoadSelectedActivityTemplate();
                }

                OnPropertyChanged();
            }
        }

        public bool OpenPhoneEnabled
        {
            get => _openPhoneEnabled ?? false;
            set
            {
                if (_openPhoneEnabled == value) return;
                _openPhoneEnabled = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Each change re-evaluates which destination controls are enabled and can force the
        /// voicemail destination; see EvaluateDestinationEnabled.
        /// </summary>
        public bool OpenPhone
        {
            get => _openPhone ?? false;
            set
            {
                if (_openPhone == value) return;
                _openPhone = value;
                OnPropertyChanged();
                EvaluateDestinationEnabled();
            }
        }

        public bool DeviceClassesEnabled
        {
            get => _deviceClassesEnabled ?? false;
            set
            {
                if (_deviceClassesEnabled != value)
                {
                    _deviceClassesEnabled = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Both flags can be false here. The fallback to fixed devices is applied only when sending
        /// and when loading an edited button.
        /// </summary>
        public bool ForFixedDevices
        {
            get => _forFixedDevices ?? false;
            set
            {
                if (_forFixedDevices != value)
                {
                    _forFixedDevices = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool ForMobileDevices
        {
            get => _forMobileDevices ?? false;
            set
            {
                if (_forMobileDevices != value)
                {
                    _forMobileDevices = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// A non-null selection immediately reconfigures the minutes and time inputs and fills them
        /// with template-based defaults. Callers that want stored values must assign them
        /// afterwards, as EditActivityButton does.
        /// </summary>
        public ReturnTimeTypeViewModel SelectedReturnTimeType
        {
            get => _selectedReturnTimeType;
            set
            {
                if (ReferenceEquals(_selectedReturnTimeType, value)) return;
                _selectedReturnTimeType = value;
                if (value != null)
                {
                    LoadSelectedReturnTimeType();
                }
                OnPropertyChanged();
            }
        }

        public bool ReturnsInMinutesEnabled
        {
            get => _returnsInMinutesEnabled ?? false;
            set
            {
                if (_returnsInMinutesEnabled == value) return;
                _returnsInMinutesEnabled = value;
                OnPropertyChanged();
            }
        }

        public int ReturnsInMinutes
        {
            get => _returnsInMinutes ?? 0;
            set
            {
                if (_returnsInMinutes == value) return;
                _returnsInMinutes = value;
                OnPropertyChanged();
            }
        }

        public bool ReturnTimeEnabled
        {
            get => _returnTimeEnabled ?? false;
            set
            {
                if (_returnTimeEnabled == value) return;
                _returnTimeEnabled = value;
                OnPropertyChanged();
            }
        }

        public DateTime? ReturnTime
        {
            get => _returnTime;
            set
            {
                if (_returnTime == value) return;
                _returnTime = value;
                OnPropertyChanged();
            }
        }

        public bool DestinationEnabled
        {
            get => _destinationEnabled ?? false;
            set
            {
                if (_destinationEnabled == value) return;
                _destinationEnabled = value;
                if (_log.IsVerboseEnabled) _log.Verbose($"DestinationEnabled changed to {value}");
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// A non-null destination decides which controls are enabled; null is stored without
        /// changing them.
        /// </summary>
        public DivertDestinationItem SelectedDestination
        {
            get => _selectedDestination;
            set
            {
                if (ReferenceEquals(_selectedDestination, value)) return;
                _selectedDestination = value;
                if (value != null)
                {
                    LoadSelectedDestinationType();
                }
                OnPropertyChanged();
            }
        }

        public bool RedirectNumberEnabled
        {
            get => _redirectNumberEnabled ?? false;
            set
            {
                if (_redirectNumberEnabled == value) return;
                _redirectNumberEnabled = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Every change re-picks the destination to match the number. A number equal to a dynamic
        /// field's value selects that field's entry, and any other non-empty number selects
        /// Specific.
        /// </summary>
        public string RedirectNumber
        {
            get => _redirectNumber;
            set
            {
                if (_redirectNumber == value) return;
                _redirectNumber = value;
                OnPropertyChanged();
                SelectDestinationTypeForRedirectNumber();
            }
        }

        public string CreateCommandTitle
        {
            get => _createCommandTitle;
            set
            {
                if (_createCommandTitle == value) return;
                _createCommandTitle = value;
                OnPropertyChanged();
            }
        }

        public MessageInfoLevel InformationMessageLevel
        {
            get => _infoMessageLevel;
            private set
            {
                if (_infoMessageLevel == value) return;
                _infoMessageLevel = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Compared ignoring case, so a message that differs only in letter case raises no
        /// notification and keeps the old text.
        /// </summary>
        public string InformationMessage
        {
            get => _infoMessage;
            private set
            {
                if (string.Equals(_infoMessage, value, StringComparison.InvariantCultureIgnoreCase)) return;
                _infoMessage = value;
                OnPropertyChanged();
            }
        }

        #region Commands

        public DelegateCommand CreateCommand { get; }
        public DelegateCommand CancelCommand { get; }

        private void SetInformationMessage(MessageInfoLevel level, string message)
        {
            InformationMessageLevel = level;
            InformationMessage = message;
        }

        /// <summary>
        /// Called on successful validation and at each opening so that earlier errors do not carry
        /// over.
        /// </summary>
        private void ClearInformationMessage()
        {
            InformationMessageLevel = MessageInfoLevel.None;
            InformationMessage = "";
        }

        #endregion

        #endregion

        #region ChangeForDestinationsElectedComboBoxItem

        private void LoadSelectedDestinationType()
        {
            LoadSelectedDestinationType(_selectedDestination);
        }

        /// <summary>
        /// Every listed destination type enables the destination list. Only Specific enables typing
        /// a number, because dynamic-field entries carry their own number and voicemail sends none.
        /// Any other type leaves both flags as they were.
        /// </summary>
        private void LoadSelectedDestinationType(DivertDestinationItem destinationItem)
        {
            if (destinationItem == null)
            {
                return;
            }
            switch (destinationItem.DestinationType)
            {
                case DivertDestinationType.Specific:
                    RedirectNumberEnabled = true;
                    DestinationEnabled = true;
                    break;
                case DivertDestinationType.AddToMenu:
                    RedirectNumberEnabled = false;
                    DestinationEnabled = true;
                    break;
                case DivertDestinationType.Voicemail:
                    RedirectNumberEnabled = false;
                    DestinationEnabled = true;
                    break;
            }
        }

        #endregion

        #region ChangeForReturnTimeTypeElectedComboBoxItem

        private void LoadSelectedReturnTimeType()
        {
            LoadSelectedReturnTimeType(_selectedReturnTimeType);
        }

        /// <summary>
        /// The parameter must be non-null; the only caller passes the non-null value the
        /// SelectedReturnTimeType setter just stored. AddMinutes and AbsoluteTime also fill
        /// defaults from the template's DefaultRelativeTime. The other two types only disable both
        /// inputs and keep the old values.
        /// </summary>
        private void LoadSelectedReturnTimeType(ReturnTimeTypeViewModel returnTimeType)
        {
            switch (returnTimeType.ReturnTimeType)
            {
                case ReturnTimeType.AddMinutes:
                    ReturnTimeEnabled = false;
                    ReturnsInMinutesEnabled = true;
                    // TotalMinutes is a double, and Convert.ToInt32 rounds it to the nearest
                    // integer; 90.0 becomes 90. With no template the value is 0.
                    var minutes = _selectedActivityTemplate?.DefaultRelativeTime.TotalMinutes ?? 0;
                    ReturnsInMinutes = Convert.ToInt32(minutes);
                    ReturnTime = null;
                    break;
                case ReturnTimeType.AbsoluteTime:
                    ReturnsInMinutesEnabled = false;
                    ReturnTimeEnabled = true;
                    var minutesForSpecificTime = _selectedActivityTemplate?.DefaultRelativeTime.TotalMinutes ?? 0;
                    // Unlike the AddMinutes case, ReturnsInMinutes keeps its previous value here.
                    ReturnTime = GetRoundedTimeFromNow(Convert.ToInt32(minutesForSpecificTime));
                    break;
                case ReturnTimeType.NextWorkingDay:
                    ReturnsInMinutesEnabled = false;
                    ReturnTimeEnabled = false;
                    break;
                case ReturnTimeType.UntilFurtherNotice:
                    ReturnsInMinutesEnabled = false;
                    ReturnTimeEnabled = false;
                    break;
            }
        }

        /// <summary>
        /// Takes the current clock time, rounds its minutes up to a multiple of five, drops the
        /// seconds, then adds the offset, also rounded up to five. At 14:23 with an offset of 28,
        /// the minutes become 25 (14:25), the offset becomes 30, and the result is 14:55. At 14:58
        /// the minutes round to 60 and AddMinutes carries into 15:00.
        /// </summary>
        private static DateTime GetRoundedTimeFromNow(int inTime)
        {
            var time = DateTime.Now;
            var minutes = RoundToClosestFiveMins(time.Minute);
            var timeNow = new DateTime(time.Year, time.Month, time.Day, time.Hour, 0, 0);
            timeNow = timeNow.AddMinutes(minutes);
            var inMinutes = RoundToClosestFiveMins(inTime);
            timeNow = timeNow.AddMinutes(inMinutes);
            return timeNow;
        }

        /// <summary>
        /// Rounds up, not to the nearest: modulo plus diff is always 5, so any non-multiple goes to
        /// the next multiple of five. For 23, modulo is 3 and diff is 2, giving 23 - 3 + 5 = 25. 21
        /// also gives 25, and 20 stays 20.
        /// </summary>
        private static int RoundToClosestFiveMins(int totalMinutes)
        {
            int modulo = totalMinutes % 5;
            if (modulo == 0) return totalMinutes;
            int diff = 5 - modulo;
            int roundedDiff = modulo + diff;
            return totalMinutes - modulo + roundedDiff;
        }

        #endregion

        #region Initialize

        /// <summary>
        /// Opens the dialog in create mode. _activityButton is not touched here, so OnCreateCommand
        /// takes the create path as long as the previous Close cleared it. The dynamic-field flags
        /// are reset so the next template load rebuilds destinations from the user's current
        /// fields. A null template falls back to the first template the activity service offers.
        /// </summary>
        public void CreateFromActivityTemplate(IActivityTemplate template)
        {
            ClearInformationMessage();
            ViewTitle = Resources.ActivityButtonCreateTitle;
            CreateCommandTitle = Resources.ActivityButtonCreateCommand;
            ButtonName = "";
            Opening?.Invoke(this, EventArgs.Empty);
            SubjectPermissions = ModuleMainWindowModule.Client.CurrentUser.ActivityButtonSubjectPersmissions;
            Subject = "";
            _dynamicFieldsAdded = false;
            _dynamicFieldsLoaded = false;
            LoadSelectedActivityTemplate(template);
            Show();
        }

        /// <summary>
        /// Opens the dialog for an existing button. The template load applies template defaults
        /// first, and each later step overwrites one group of them with the button's stored values,
        /// so this order must be kept. The PropertyChanged subscription lasts until Uninitialize
        /// removes it on Close.
        /// </summary>
        public void EditActivityButton(IActivityButton button)
        {
            _activityButton = button ?? throw new ArgumentNullException(nameof(button));
            ClearInformationMessage();
            button.PropertyChanged += OnActivityButton_PropertyChanged;
            ViewTitle = Resources.ActivityButtonUpdateTitle;
            CreateCommandTitle = Resources.ActivityButtonUpdateCommandTitle;
            ButtonName = button.Title;
            Opening?.Invoke(this, EventArgs.Empty);
            SubjectPermissions = button.SubjectPermissions;
            Subject = button.Subject;
            LoadSelectedActivityTemplateForTemplateId(button.ActivityTemplateId);
            // OpenPhone is restored only when the button's template allows it; the template load
            // just above set _openPhoneAllowed.
            OpenPhone = (_openPhoneAllowed.GetValueOrDefault() && button.OpenPhone);

            var fixedDevices = button.ForFixedDevices;
            var mobileDevices = button.ForMobileDevices;
            if (!fixedDevices && !mobileDevices)
            {
                fixedDevices = true;
            }
            ForFixedDevices = fixedDevices;
            ForMobileDevices = mobileDevices;

            // The template load above may already have added the dynamic-field entries. They are
            // removed before the flags are reset so LoadPossibleDestinations can rebuild and
            // re-add them without duplicates.
            foreach (var dynamicItem in _dynamicFieldDestinationItems)
            {
                Destinations.Remove(dynamicItem);
            }
            _dynamicFieldsAdded = false;
            _dynamicFieldsLoaded = false;
            LoadPossibleDestinations();

            var profileToSelect = button.CallProfile;
            if (profileToSelect != null)
            {
                SelectCallProfileWithId(profileToSelect);
            }
            // This must come after LoadPossibleDestinations: setting RedirectNumber picks the
            // matching entry from Destinations, so the list has to be complete first.
            LoadRedirectNumber();
            // Selecting the type first fills template defaults through LoadSelectedReturnTimeType,
            // and the switch below then replaces them with the button's values. If the template no
            // longer offers the button's type, the selection becomes null and the switch is
            // skipped.
            SelectReturnTimeVmWithType(button.ReturnTimeType);
            if (_selectedReturnTimeType != null)
            {
                var returnTimeType = SelectedReturnTimeType.ReturnTimeType;
                switch (returnTimeType)
                {
                    case ReturnTimeType.AbsoluteTime:
                        var now = DateTime.Now;
                        // Only the stored time of day is kept and placed on today's date; a stored
                        // 09:30 becomes 09:30 today.
                        var time = new DateTime(now.Year, now.Month, now.Day, button.TimeOfDay.Hours, button.TimeOfDay.Minutes, 0);
                        ReturnTime = time;
                        break;

                    case ReturnTimeType.AddMinutes:
                        ReturnTime = null;
                        ReturnsInMinutes = button.AddMinutes;
                        break;

                    case ReturnTimeType.UntilFurtherNotice:
                    case ReturnTimeType.NextWorkingDay:
                        ReturnTime = null;
                        ReturnsInMinutes = 0;
                        break;
                }
            }
            Show();
        }

        /// <summary>
        /// Matches by ObjectId. The default item has no profile and compares as the empty string.
        /// An id not present in CallProfiles selects the default item instead of keeping the old
        /// selection.
        /// </summary>
        private void SelectCallProfileWithId(ICallProfile callProfileToSelect)
        {
            if (callProfileToSelect == null)
            {
                return;
            }

            var profile = CallProfiles.FirstOrDefault(p =>
                (p.CallProfile?.ObjectId ?? string.Empty) == callProfileToSelect.ObjectId);
            if (profile != null)
            {
                SelectedCallProfile = profile;
            }
            else
            {
                SelectedCallProfile = _defaultCallProfileMenuItem;
            }
        }

        /// <summary>
        /// Keeps the dialog in step with changes to the edited button made elsewhere; such changes
        /// overwrite what the user has entered in those fields. ReturnTimeType and TimeOfDay
        /// changes are received but not applied. Errors are logged so they do not propagate to
        /// whoever raised the event.
        /// </summary>
        private void OnActivityButton_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_log.IsVerboseEnabled) _log.Verbose("OnActivityButton_PropertyChanged() " + e.PropertyName);
            try
            {
                switch (e.PropertyName)
                {
                    case "Title":
                        ButtonName = _activityButton.Title;
                        break;
                    case "RedirectNumber":
                        LoadRedirectNumber();
                        break;
                    case "AddMinutes":
                        ReturnsInMinutes = _activityButton.AddMinutes;
                        break;
                    case "OpenPhone":
                        OpenPhone = _activityButton.OpenPhone;
                        break;
                    case "ReturnTimeType":
                        break;
                    case "TimeOfDay":
                        break;
                }
            }
            catch (Exception exception)
            {
                _log.Error("Failed to handle event OnActivityButton_PropertyChanged", exception);
            }
        }

        /// <summary>
        /// With no number, OpenPhone on clears the selection and disables the list, and otherwise
        /// voicemail is selected. With a number, the first destination whose Destination equals it,
        /// ignoring case, is chosen, else Specific. The voicemail and Specific items are created
        /// without a Destination, so in practice the dynamic-field entries are the ones that match.
        /// </summary>
        private void SelectDestinationTypeForRedirectNumber()
        {
            if (string.IsNullOrWhiteSpace(_redirectNumber))
            {
                if (_openPhone.GetValueOrDefault())
                {
                    SelectedDestination = null;
                    DestinationEnabled = false;
                }
                else
                {
                    SelectedDestination = _destinationItemVoicemail;
                    DestinationEnabled = true;
                }
            }
            else
            {
                DivertDestinationItem item = null;
                foreach (var possibleDestination in Destinations)
                {
                    if (string.Equals(_redirectNumber, possibleDestination.Destination, StringComparison.InvariantCultureIgnoreCase))
                    {
                        item = possibleDestination;
                        break;
                    }
                }
                SelectedDestination = item ?? _destinationItemSpecific;
            }
        }

        /// <summary>
        /// Uses the Uri's AbsolutePath, so only its path part reaches RedirectNumber. No Uri gives
        /// an empty string, which the RedirectNumber setter treats as no number.
        /// </summary>
        private void LoadRedirectNumber()
        {
            var uri = _activityButton.RedirectNumber;
            RedirectNumber = uri == null ? "" : uri.AbsolutePath;
        }

        /// <summary>
        /// Assigns through the property so the load side effects run. When no offered type matches,
        /// the selection becomes null.
        /// </summary>
        private ReturnTimeTypeViewModel SelectReturnTimeVmWithType(ReturnTimeType type)
        {
            ReturnTimeTypeViewModel selectedItem = null;
            foreach (var returnTimeTypeViewModel in ReturnTimeTypes)
            {
                if (returnTimeTypeViewModel.ReturnTimeType == type)
                {
                    selectedItem = returnTimeTypeViewModel;
                    break;
                }
            }
            SelectedReturnTimeType = selectedItem;
            return selectedItem;
        }

        private void LoadSelectedActivityTemplate()
        {
            LoadSelectedActivityTemplate(_selectedActivityTemplate);
        }

        /// <summary>
        /// Refills ActivityTemplates from the activity service and picks the template whose
        /// ObjectId matches, ignoring case; an empty id picks the first. An id with no match leads
        /// to LoadSelectedActivityTemplate(null), which calls back here with an empty id and so
        /// selects the first template. This ends because the list is known to be non-empty at that
        /// point. With no service or no templates, nothing is selected.
        /// </summary>
        private void LoadSelectedActivityTemplateForTemplateId(string templateIdOrNull)
        {
            if (ActivityTemplates.Any())
            {
                ActivityTemplates.Clear();
            }
            var activityService = ModuleMainWindowModule.Client.CurrentUser?.ActivityService;
            if (activityService == null)
            {
                return;
            }
            var templates = activityService.ActivityTemplates;
            if (templates != null)
            {
                ActivityTemplates.AddRange(templates);
            }
            if (templates == null || !templates.Any())
            {
                return;
            }
            IActivityTemplate selectedItem = null;
            if (string.IsNullOrEmpty(templateIdOrNull))
            {
                selectedItem = ActivityTemplates.FirstOrDefault();
            }
            else
            {
                foreach (var activityTemplate in ActivityTemplates)
                {
                    if (string.Equals(activityTemplate.ObjectId, templateIdOrNull, StringComparison.CurrentCultureIgnoreCase))
                    {
                        selectedItem = activityTemplate;
                        break;
                    }
                }
            }
            LoadSelectedActivityTemplate(selectedItem);
        }

        /// <summary>
        /// Applies a template. Its selection must be stored before LoadPossibleDestinations, which
        /// reads _selectedActivityTemplate for AllowDestinationOverride. ReturnTimeTypes must be
        /// filled before SelectDefaultReturnTimeTypeForActivityTemplate searches it.
        /// </summary>
        private void LoadSelectedActivityTemplate(IActivityTemplate activityTemplate)
        {
            if (activityTemplate == null)
            {
                LoadSelectedActivityTemplateForTemplateId(string.Empty);
                return;
            }

            SelectedActivityTemplate = activityTemplate;
            LoadPossibleDestinations();
            UpdateCallProfiles(activityTemplate);
            _openPhoneAllowed = activityTemplate.AllowOpenPhone;
            OpenPhoneEnabled = _openPhoneAllowed.GetValueOrDefault();
            // When the template forbids open phone, OpenPhone keeps its previous value and the
            // checkbox is only disabled.
            if (_openPhoneAllowed.Value)
            {
                OpenPhone = activityTemplate.DefaultOpenPhone;
            }
            DeviceClassesEnabled = activityTemplate.AllowSetDeviceClasses;

            ReturnTimeTypes.Clear();
            // AddMinutes is always offered; each other return time type is offered only when the
            // template allows it.
            var types = new List<ReturnTimeTypeViewModel>()
            {
                new ReturnTimeTypeViewModel(ReturnTimeType.AddMinutes, Resources.ActivityButtonAddToCurrentTime)
            };
            if (activityTemplate.AllowToTime)
            {
                types.Add(new ReturnTimeTypeViewModel(ReturnTimeType.AbsoluteTime, Resources.ActivityButtonSpecificReturnTime));
            }

            if (activityTemplate.AllowNextWorkDay)
            {
                types.Add(new ReturnTimeTypeViewModel(ReturnTimeType.NextWorkingDay, Resources.ActivityButtonUntilNextWorkingDay));
            }

            if (activityTemplate.AllowUntilFurtherNotice)
            {
                types.Add(new ReturnTimeTypeViewModel(ReturnTimeType.UntilFurtherNotice, Resources.ActivityButtonUntilFurtherNotice));
            }

            ForFixedDevices = activityTemplate.DefaultForFixedDevices;
            ForMobileDevices = activityTemplate.DefaultForMobileDevices;

            ReturnTimeTypes.AddRange(types);
            SelectDefaultReturnTimeTypeForActivityTemplate();
        }

        /// <summary>
        /// The preference order is NextWorkDay, then UntilFurtherNotice, then AddMinutes. If a
        /// template defaults to a type it does not allow, the selection becomes null, and
        /// HaveValidValuesForCreate then rejects creation.
        /// </summary>
        private void SelectDefaultReturnTimeTypeForActivityTemplate()
        {
            var template = _selectedActivityTemplate;
            if (template == null)
            {
                return;
            }
            if (template.DefaultNextWorkDay)
            {
                SelectReturnTimeVmWithType(ReturnTimeType.NextWorkingDay);
            }
            else if (template.DefaultUntilFurtherNotice)
            {
                SelectReturnTimeVmWithType(ReturnTimeType.UntilFurtherNotice);
            }
            else
            {
                SelectReturnTimeVmWithType(ReturnTimeType.AddMinutes);
            }
        }

        /// <summary>
        /// Visibility follows the activity service's SupportsCallProfiles. The list is rebuilt from
        /// the user's call profiles, placed after the default item. The template's profile is
        /// looked up by ObjectId; when it is not in the list, the selection becomes null rather
        /// than the default item.
        /// </summary>
        private void UpdateCallProfiles(IActivityTemplate template)
        {
            var supportsCallProfiles = ModuleMainWindowModule.Client.CurrentUser?.ActivityService?.SupportsCallProfiles;
            IsCallProfileVisible = supportsCallProfiles ?? false;

            var callProfilesList = new List<CallProfileViewModel>() { _defaultCallProfileMenuItem };
            var callProfiles = ModuleMainWindowModule.Client.CurrentUser?.CallProfileService.CallProfiles;
            if (callProfiles != null)
            {
                foreach (var profile in callProfiles)
                {
                    var callProfileMenuItem = new CallProfileViewModel(profile);
                    callProfilesList.Add(callProfileMenuItem);
                }
            }
            CallProfiles.Clear();
            CallProfiles.AddRange(callProfilesList);

            var defaultProfile = template.CallProfile;
            if (defaultProfile != null)
            {
                var profile = CallProfiles.FirstOrDefault(p => p.ObjectId == defaultProfile.ObjectId);
                SelectedCallProfile = profile;
            }
            else
            {
                SelectedCallProfile = _defaultCallProfileMenuItem;
            }
        }

        /// <summary>
        /// Builds the destination list: voicemail always, Specific only while the template allows
        /// destination override, and the dynamic-field entries once per load cycle. A template
        /// without override and a user with no phone-number fields gives just [Voicemail], which is
        /// selected and the list disabled. A selection no longer in the list, including none, falls
        /// back to voicemail.
        /// </summary>
        private void LoadPossibleDestinations()
        {
            LoadDynamicFields();
            if (!Destinations.Contains(_destinationItemVoicemail))
            {
                Destinations.Add(_destinationItemVoicemail);
            }
            var activityTemplate = _selectedActivityTemplate;
            if (activityTemplate != null)
            {
                if (activityTemplate.AllowDestinationOverride)
                {
                    if (!Destinations.Contains(_destinationItemSpecific))
                    {
                        Destinations.Add(_destinationItemSpecific);
                    }
                }
                else if (Destinations.Contains(_destinationItemSpecific))
                {
                    Destinations.Remove(_destinationItemSpecific);
                }
            }
            // Dynamic-field entries are appended after voicemail and Specific, and only once until
            // both flags are reset.
            if (_dynamicFieldsLoaded && !_dynamicFieldsAdded)
            {
                Destinations.AddRange(_dynamicFieldDestinationItems);
                _dynamicFieldsAdded = true;
            }
            if (Destinations.Count == 1)
            {
                SelectedDestination = Destinations[0];
                DestinationEnabled = false;
            }
            else
            {
                DestinationEnabled = true;
            }
            if (!Destinations.Contains(SelectedDestination))
            {
                SelectedDestination = _destinationItemVoicemail;
            }
        }

        /// <summary>
        /// Builds the entries only once per cycle, using only fields marked as phone numbers, each
        /// titled with the field title followed by its value in parentheses. Without a user the
        /// loaded flag stays false, so a later call retries. An exception keeps the entries built
        /// so far and still marks the list as loaded.
        /// </summary>
        private void LoadDynamicFields()
        {
            if (_dynamicFieldsLoaded) return;

            var user = ModuleMainWindowModule.Client.CurrentUser;
            _dynamicFieldDestinationItems.Clear();
            if (user == null)
            {
                _log.Warn("No user returned when updating dynamicfield destinations");
                return;
            }

            try
            {
                foreach (var field in user.Dynamicfields)
                {
                    if (field.IsPhoneNumber)
                    {
                        var item = new DivertDestinationItem
                        {
                            Title = $"{field.Title} ({field.Value})",
                            DestinationType = DivertDestinationType.AddToMenu,
                            Destination = field.Value
                        };
                        _dynamicFieldDestinationItems.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failed to add targets for ActivityButtonEditorViewViewModel", ex);
            }
            _dynamicFieldsLoaded = true;
        }

        #endregion

        /// <summary>
        /// Runs whenever OpenPhone changes. Allowed and on enables the list, and enables the number
        /// field only when the edited button already has OpenPhone. Allowed and off forces
        /// voicemail. Not allowed disables both controls.
        /// </summary>
        private void EvaluateDestinationEnabled()
        {
            var openPhone = _openPhone.GetValueOrDefault();
            var allowOpenPhone = _openPhoneAllowed.GetValueOrDefault();
            if (allowOpenPhone && openPhone)
            {
                RedirectNumberEnabled = _activityButton?.OpenPhone ?? false;
                DestinationEnabled = true;
            }
            else if (allowOpenPhone && !openPhone)
            {
                DestinationEnabled = true;
                SelectedDestination = _destinationItemVoicemail;
            }
            else
            {
                DestinationEnabled = false;
                RedirectNumberEnabled = false;
            }
        }

        /// <summary>
        /// Resets the state for the next opening. Most backing fields are cleared directly rather
        /// than through their setters, so they raise no change notifications; the two cleared
        /// collections do notify. CallProfiles, ActivityTemplates, Subject and the selected
        /// template and call profile keep their values.
        /// </summary>
        private void Uninitialize()
        {
            var activityButton = _activityButton;
            _activityButton = null;
            if (activityButton != null)
            {
                activityButton.PropertyChanged -= OnActivityButton_PropertyChanged;
            }
            ViewTitle = "";
            _buttonName = null;
            _openPhoneEnabled = null;
            _openPhone = null;
            _openPhoneAllowed = null;
            _returnsInMinutesEnabled = null;
            _returnsInMinutes = null;
            _returnTimeEnabled = null;
            _returnTime = null;
            ReturnTimeTypes.Clear();
            _selectedReturnTimeType = null;
            Destinations.Clear();
            _destinationEnabled = null;
            _selectedDestination = null;
            _redirectNumberEnabled = null;
            _redirectNumber = null;
            _dynamicFieldDestinationItems.Clear();
            _dynamicFieldsLoaded = false;
            _dynamicFieldsAdded = false;
        }

        /// <summary>
        /// After a disposing call, further calls return at once. Managed cleanup detaches the logon
        /// handler before the base class disposes.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                ModuleMainWindowModule.Client.LogonStateChanged -= Client_LogonStateChanged;

            }
            base.Dispose(disposing);
            _disposed = disposing;
        }
    }
}
