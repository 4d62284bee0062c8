/*
 * Runs an editor that either creates a diversion activity for a user from a chosen template or
 * updates an existing activity. CreateActivity and LoadActivityForEdit start a session, raise
 * Opening and show the editor. Templates and call profiles may load asynchronously, and a changed
 * template selection resets the fields to that template's defaults through
 * LoadActivityTemplateAsync. After a value changes, the Evaluate methods recompute visibility
 * flags and rebuild the destination list from voicemail, an optional Specific entry and
 * phone-number dynamic fields. Dates are kept in UTC and shown in local time. OnCreateActivity
 * sends the values to UpdateAsync or CreateActivityAsync and closes on success; Close raises
 * Closing, hides the editor and unhooks the edited activity.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Welnolin;
using ModuleMainWindow.CallWindow2;
using Prism;
using Prism.Commands;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Infrastructure.Properties;

using System.Collections.ObjectModel;
using System.Windows;

namespace ModuleMainWindow.Activities
{
    /// <summary>
    /// One instance can serve many editing sessions. Each CreateActivity or LoadActivityForEdit
    /// call starts a session and Close ends it. Values that Uninitialize does not reset stay in
    /// place until the next load overwrites them.
    /// </summary>
    public sealed class ActivityEditViewModel : BaseViewModel
    {
        /// <summary>
        /// Was the object disposed?
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Editor is visible now.
        /// </summary>
        public event EventHandler Opening;
        /// <summary>
        /// Editor is not visible anymore.
        /// </summary>
        public event EventHandler Closing;

        /// <summary>
        /// Possible destinations.
        /// </summary>
        public ObservableCollection<DivertDestinationItem> Destinations { get; } = new ObservableCollection<DivertDestinationItem>();

        /// <summary>
        /// Call-profile choices for the combobox. LoadCallProfiles fills it with the "Standard"
        /// entry first, followed by one item for each profile the user has.
        /// </summary>
        public ObservableCollection<CallProfileViewModel> CallProfiles { get; } = new ObservableCollection<CallProfileViewModel>();
        /// <summary>
        /// Template choices for the combobox, filled by LoadAndSelectActivityTemplates.
        /// LoadActivityTemplateAsync looks up templates here by ObjectId so that the listed
        /// instance is the one selected.
        /// </summary>
        public ObservableCollection<IActivityTemplate> ActivityTemplates { get; } = new ObservableCollection<IActivityTemplate>();

        /// <summary>
        /// Activity being edited, or null while creating. Being set makes OnCreateActivity update
        /// rather than create, and makes EvaluatePossibleDestinations read the activity's
        /// permissions instead of the template's. The async loaders compare it with the value they
        /// captured at start to tell whether the same edit session is still open. Uninitialize sets
        /// it back to null.
        /// </summary>
        private IActivity _activity;
        /// <summary>
        /// Template passed to UpdateAsync, or whose ObjectId is used by CreateActivityAsync. It is
        /// assigned by LoadActivityTemplateAsync and by the late-load branch of
        /// LoadAndSelectActivityTemplates.
        /// </summary>
        private IActivityTemplate _activityTemplate;
        private readonly LogWriter _log;
        /// <summary>
        /// Cache of destination items built from the user's phone-number dynamic fields.
        /// EvaluatePossibleDestinations appends it to Destinations only once _dynamicFieldsLoaded
        /// is set.
        /// </summary>
        private readonly List<DivertDestinationItem> _dynamicFieldDestinationItems = new List<DivertDestinationItem>();

        private string _title;
        private string _viewTitle;

        private bool _divertWithTitleVisible;
        private bool _openPhoneVisible;
        private bool _nextWorkDayVisible;
        private bool _untilFurtherNoticeVisible;

        private bool _fromDateTimeVisible;
        private bool _fromDateVisible;
        private bool _fromTimeVisible;
        /// <summary>
        /// From, FromDate and FromTime are stored in UTC; their getters convert back to local time.
        /// </summary>
        private DateTime _from;
        private DateTime _fromDate;
        private DateTime _fromTime;

        private bool _toDateTimeVisible;
        private bool _toDateVisible;
        private bool _toTimeVisible;
        /// <summary>
        /// The To fields are UTC as well; null means no end value is set.
        /// </summary>
        private DateTime? _to;
        private DateTime? _toDate;
        private DateTime? _toTime;

        private bool _destinationVisible;
        private bool _destinationEnabled;
        private bool _destinationSpecificVisible;
        private string _destinationSpecific;

        private bool _openPhone;
        private bool _untilFurtherNotice;
        private bool _nextWorkDay;

        private DelegateCommand _createCommand;
        private DelegateCommand _cancelCommand;
        private string _createButtonTitle;

        /// <summary>
        /// The two fixed items are created once and reused, so the Contains and Remove calls in
        /// EvaluatePossibleDestinations work on these exact references.
        /// </summary>
        private readonly DivertDestinationItem _destinationItemVoicemail;
        private readonly DivertDestinationItem _destinationItemSpecific;

        private DivertDestinationItem _selectedDestination;

        private bool _isCallProfilesEnabled = true;
        private bool _isCallProfileVisible = true;
        /// <summary>
        /// Constructed with the name "Standard" and null. It is always placed first in CallProfiles
        /// and is the fallback when a template names no profile.
        /// </summary>
        private readonly CallProfileViewModel _defaultCallProfileMenuItem;
        private CallProfileViewModel _selectedCallProfile;

        /// <summary>
        /// True once the dynamic-field cache has been built for this session. It stops
        /// LoadDynamicFieldDestinations from reading the fields again until Uninitialize clears it.
        /// </summary>
        private bool _dynamicFieldsLoaded;
        /// <summary>
        /// Reset at the start of every EvaluatePossibleDestinations call, so it only guards against
        /// adding the dynamic items twice within that one call.
        /// </summary>
        private bool _dynamicFieldsAdded;
        private string _subject;
        private bool _activityTemplatesVisible = true;
        private bool _activityTemplatesEnabled = true;

        private PropertyPermission _subjectPermissions;

        private bool _forFixedDevices;
        private bool _forMobileDevices;
        private bool _deviceClassesEnabled;

        private IActivityTemplate _selectedActivityTemplate;
        /// <summary>
        /// User whose ActivityService and CallProfileService are used. It is set by CreateActivity
        /// and LoadActivityForEdit and cleared on Dispose.
        /// </summary>
        private IUser _targetUser;

        public ActivityEditViewModel(bool startOutAsHidden = false)
        {
            _log = Platform.Current.GetLogWriter("UI")["ActivityEditor"];

            // The caller picks the initial visibility. CreateActivity and LoadActivityForEdit call
            // Show themselves later in any case.
            if (startOutAsHidden)
                Hide();
            else
                Show();

            _createButtonTitle = Resources.CommandCreateTitle;
            _createCommand = new DelegateCommand(OnCreateActivity);
            _cancelCommand = new DelegateCommand(OnCancelEdit);

            _destinationVisible = true;

            _destinationItemVoicemail = new DivertDestinationItem { Title = Resources.DivertDestinationVoicemail, DestinationType = DivertDestinationType.Voicemail };
            _destinationItemSpecific = new DivertDestinationItem { Title = Resources.DivertDestinationSpecific, DestinationType = DivertDestinationType.Specific };

            // No activity or template is set yet, so the list holds only the voicemail item.
            // Destinations[0] on the next line is therefore voicemail, and the destination
            // combobox starts out disabled.
            EvaluatePossibleDestinations();
            _selectedDestination = Destinations[0];

            // Device-class options start out enabled only when the current user reports support
            // for them; with no current user they are off. Template and activity loads replace
            // this value later.
            _deviceClassesEnabled = ModuleMainWindowModule.Client.CurrentUser?.SupportsDeviceClassForwarding ?? false;

            _defaultCallProfileMenuItem = new CallProfileViewModel("Standard", null);

            // The matching unsubscribe is in Dispose.
            ModuleMainWindowModule.Client.LogonStateChanged += Client_LogonStateChanged;
        }

        void Client_LogonStateChanged(object sender, LogonStateEventArgs e)
        {
            // When the client logs off while the editor is open, the editor is closed. The call is
            // marshalled to the UI thread because Close throws when it is called from any other
            // thread.
            if (e.NewState == LogonState.NotLoggedOn)
            {
                if (IsVisible)
                    LanbeNoObject.RunOnUiThread(Close, "Client_LogonStateChanged");
            }
        }

        private async void LoadAndSelectActivityTemplates(IActivityTemplate template)
        {
            var templates = _targetUser.ActivityService.ActivityTemplates;
            // The activity being edited, if any, when the load starts.
            var editedActivity = _activity;
            // Set when templates had to be fetched. In that case LoadActivityForEdit has already
            // returned at the await and filled the fields from the activity. Loading the template
            // defaults afterwards would overwrite those values.
            bool loadedLater = false;

            if (!templates.Any())
            {
                loadedLater = true;
                // If loading fails, the empty cached sequence is kept, so the combobox ends up
                // empty and template stays null.
                bool query = await _targetUser.ActivityService.LoadActivityTemplatesAsync();
                if (query)
                {
                    templates = _targetUser.ActivityService.ActivityTemplates;
                }
            }
            ActivityTemplates.Clear();
            ActivityTemplates.AddRange(templates);

            if (template == null)
            {
                // With no explicit template (create mode), the first template is preselected. If
                // there are no templates, the value stays null and OnCreateActivity then does
                // nothing.
                template = templates.FirstOrDefault();
            }
            // Applies only when the same activity is still being edited after the await. If Close
            // or a new load has replaced _activity in the meantime, the normal selection path
            // below runs instead.
            if (loadedLater && editedActivity != null && editedActivity == _activity)
            {
                // The activity values are already shown, so only the selection, the template used
                // for saving and the call profiles are set, without the template defaults.
                var listedTemplate = ActivityTemplates.FirstOrDefault(a => a.ObjectId == template?.ObjectId) ?? template;
                _activityTemplate = listedTemplate;
                _selectedActivityTemplate = listedTemplate;
                // The field is written directly and the change is raised by hand, so that the
                // setter's LoadActivityTemplateAsync call is skipped.
                OnPropertyChanged(nameof(SelectedActivityTemplate));
                if (listedTemplate != null)
                    LoadCallProfiles(listedTemplate);
                return;
            }
            // A changed selection runs LoadActivityTemplateAsync through the setter, which resets
            // the editor to that template's defaults. Cleared first, so a template that is still
            // selected from an earlier session is loaded too.
            SelectedActivityTemplate = null;
            SelectedActivityTemplate = template;
        }

        /// <summary>
        /// An active activity changed a property value.
        /// </summary>
        private void OnActivity_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Mirrors later changes of the edited activity into the editor. Only the changed
            // property is copied, but all the derived flags below are recomputed for every
            // notification, including names not listed here.
            if (_log.IsVerboseEnabled)
                _log.Verbose($"OnActivity_PropertyChanged('{e.PropertyName}').");

            switch (e.PropertyName)
            {
            case "Title":
                Title = _activity.Title;
                break;
            case "OpenPhone":
                OpenPhone = _activity.OpenPhone;
                break;
            case "UntilFurtherNotice":
                UntilFurtherNotice = _activity.UntilFurtherNotice;
                break;
            case "NextWorkDay":
                NextWorkDay = _activity.NextWorkDay;
                break;
            case "OpenPhoneAllowed":
                OpenPhoneVisible = _activity.OpenPhoneAllowed;
                break;
            case "UntilFurtherNoticeAllowed":
                UntilFurtherNoticeVisible = _activity.UntilFurtherNoticeAllowed;
                break;
            case "NextWorkDayAllowed":
                NextWorkDayVisible = _activity.NextWorkDayAllowed;
                break;
            case "From":
                From = _activity.From;
                break;
            case "FromDateAllowed":
                FromDateVisible = _activity.FromDateAllowed;
                break;
            case "FromTimeAllowed":
                FromTimeVisible = _activity.FromTimeAllowed;
                break;
            case "To":
                To = _activity.To;
                break;
            case "ToDateAllowed":
                ToDateVisible = _activity.ToDateAllowed;
                break;
            case "ToTimeAllowed":
                ToTimeVisible = _activity.ToTimeAllowed;
                break;
            case "DestinationOverride":
                DestinationSpecific = _activity.DestinationOverride;
                break;
            case "Subject":
                Subject = _activity.Subject;
                break;
            case "SubjectPermissions":
                SubjectPermissions = _activity.SubjectPermissions;
                break;
            }

            // The title row for the divert options shows when at least one of the three options is
            // available.
            DivertWithTitleVisible = OpenPhoneVisible || UntilFurtherNoticeVisible || NextWorkDayVisible;

            // Rebuilding the list re-adds the same item objects, so a selection that is still
            // allowed survives. Otherwise EvaluateSelectedDestinationItem falls back to voicemail.
            EvaluatePossibleDestinations();
            EvaluateFromDateTimeVisibility();
            EvaluateToDateTimeVisibility();
            EvaluateDestinationSpecificVisibility();
        }

        /// <summary>
        /// Cancel editing.
        /// </summary>
        private void OnCancelEdit()
        {
            Close();
        }

        /// <summary>
        /// Create or update the activity based on our view.
        /// </summary>
        private async void OnCreateActivity()
        {
            // Destination override
            var destination = DestinationSpecific;
            // A dynamic-field item carries its own number, which replaces the typed text. For
            // voicemail or Specific, the text field is sent as it is.
            if (SelectedDestination.DestinationType == DivertDestinationType.DynamicField)
                destination = SelectedDestination.Destination;

            // Copied to a local so that, after the await, the event is published for the same
            // object even if _activity has changed meanwhile.
            var activity = _activity;
            if (activity != null)
            {
                var updated = await activity.UpdateAsync(_activityTemplate, OpenPhone, UntilFurtherNotice, NextWorkDay, From, To, destination, _subject, ForFixedDevices, ForMobileDevices, SelectedCallProfile?.CallProfile);
                // On failure the editor stays open with the values intact, so the user can try
                // again.
                if (updated)
                {
                    // Only the update path publishes ActivityEditorCompletedEvent; a successful
                    // create just closes.
                    ModuleMainWindowModule.Client.EventAggregator.GetEvent<ActivityEditorCompletedEvent>().Publish(activity);
                    Close();
                }
            }
            else if (_activityTemplate != null)
            {
                // The new activity is created for _targetUser, with the template referenced by its
                // ObjectId. When neither an activity nor a template is set, the command does
                // nothing.
                var created = await _targetUser.ActivityService.CreateActivityAsync(_activityTemplate.ObjectId, OpenPhone, UntilFurtherNotice, NextWorkDay, From, To, destination, _subject, ForFixedDevices, ForMobileDevices, SelectedCallProfile?.CallProfile, _targetUser);
                if (created)
                {
                    Close();
                }
            }
        }

        public void Close()
        {
            // Throws when called off the UI thread; Client_LogonStateChanged marshals its call for
            // this reason.
            LanbeNoObject.ThrowIfNotCalledFromUiThread("Close");

            // Closing is raised while the session's state is still populated. Hide and
            // Uninitialize follow, and Uninitialize clears the activity link and the titles.
            Closing?.Invoke(this, EventArgs.Empty);

            Hide();
            Uninitialize();
        }

        /// <summary>
        /// Should the view title be visible?
        /// </summary>
        public bool ViewTitleReturnVisible { get { return false; } }

        /// <summary>
        /// Title for create/update button.
        /// </summary>
        public string CreateButtonTitle
        {
            get { return _createButtonTitle; }
            private set { Set(ref _createButtonTitle, value); }
        }

        public bool ActivityTemplatesVisible
        {
            get { return _activityTemplatesVisible; }
            set { Set(ref _activityTemplatesVisible, value); }
        }

        /// <summary>
        /// Can the user select a different destination or is it locked?
        /// </summary>
        public bool DestinationEnabled
        {
            get { return _destinationEnabled; }
            set { Set(ref _destinationEnabled, value); }
        }

        /// <summary>
        /// From datetime that we're editing.
        /// </summary>
        public DateTime From
        {
            // The comparison is done in UTC. Setting a local time that maps to the stored instant
            // raises no change. For example, at UTC+1, setting 10:00 local stores 09:00 and reads
            // back as 10:00.
            get { return _from.ToLocalTime(); }
            set
            {
                // A value of Unspecified kind, such as the result of ComposeDateTime, is treated
                // as local time by ToUniversalTime.
                var dateTimeValueInUtc = value.ToUniversalTime();
                if (_from != dateTimeValueInUtc)
                {
                    if (_log.IsVerboseEnabled)
                        _log.Verbose($"set From = {value}");

                    _from = dateTimeValueInUtc;
                    OnPropertyChanged();
                }
            }
        }
        /// <summary>
        /// From date that we're editing.
        /// </summary>
        public DateTime FromDate
        {
            get { return _fromDate.ToLocalTime(); }
            set
            {
                var dateTimeValueInUtc = value.ToUniversalTime();
                if (_fromDate != dateTimeValueInUtc)
                {
                    if (_log.IsVerboseEnabled)
                        _log.Verbose($"set FromDate = {value}");

                    _fromDate = dateTimeValueInUtc;
                    OnPropertyChanged();

                    // Rebuilds From from this date and FromTime's hour and minute, so seconds are
                    // dropped. For example, FromTime 14:37:25 yields a From time of 14:37:00.
                    From = ComposeDateTime(FromDate, FromTime);
                }
            }
        }

        /// <summary>
        /// From time that we're editing.
        /// </summary>
        public DateTime FromTime
        {
            get { return _fromTime.ToLocalTime(); }
            set
            {
                var dateTimeValueInUtc = value.ToUniversalTime();
                if (_fromTime != dateTimeValueInUtc)
                {
                    if (_log.IsVerboseEnabled)
                        _log.Verbose($"set FromTime = {value}");

                    _fromTime = dateTimeValueInUtc;
                    OnPropertyChanged();

                    // Same composition as in FromDate: FromDate's day with this value's hour and
                    // minute.
                    From = ComposeDateTime(FromDate, FromTime);
                }
            }
        }

        /// <summary>
        /// To datetime that we're editing, or <c>null</c> if nothing is set.
        /// </summary>
        public DateTime? To
        {
            get { return _to?.ToLocalTime(); }
            set
            {
                if (_to != value)
                {
                    if (_log.IsVerboseEnabled)
                        _log.Verbose($"set To = {value}");

                    // Null is kept as null; anything else is stored in UTC.
                    if (value != null)
                        _to = value.Value.ToUniversalTime();
                    else
                        _to = null;

                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// To date that we're editing.
        /// </summary>
        public DateTime? ToDate
        {
            get { return _toDate?.ToLocalTime(); }
            set
            {
                // Set stores the UTC value, raises the change and returns true only when the value
                // differs. Only then is To recomposed.
                if (Set(ref _toDate, value?.ToUniversalTime()))
                {
                    if (_log.IsVerboseEnabled)
                        _log.Verbose($"set ToDate = {value}");

                    // ComposeDateTime never returns null. A null date uses today's date, so To
                    // gets a value here even when ToDate is cleared.
                    To = ComposeDateTime(value, ToTime);
                }
            }
        }

        /// <summary>
        /// To time that we're editing.
        /// </summary>
        public DateTime? ToTime
        {
            get { return _toTime?.ToLocalTime(); }
            set
            {
                if (_toTime != value)
                {
                    if (_log.IsVerboseEnabled)
                        _log.Verbose($"set ToTime = {value}");

                    if (value != null)
                        _toTime = value.Value.ToUniversalTime();
                    else
                        _toTime = null;

                    OnPropertyChanged();

                    // A null ToTime composes with the current hour and minute, so To still gets a
                    // value.
                    To = ComposeDateTime(ToDate, ToTime);
                }
            }
        }

        /// <summary>
        /// Specific address that we're editing.
        /// </summary>
        public string DestinationSpecific
        {
            get { return _destinationSpecific; }
            set
            {
                if (Set(ref _destinationSpecific, value))
                    EvaluateDestinationSpecificVisibility();
            }
        }

        /// <summary>
        /// Specific destination is selected?
        /// </summary>
        public DivertDestinationItem SelectedDestination
        {
            get { return _selectedDestination; }
            set
            {
                // Runs only on a real change, so selecting the same item again keeps the typed
                // text.
                if (Set(ref _selectedDestination, value))
                {
                    // Clear specific text when the user selects another destination.
                    DestinationSpecific = "";
                    EvaluateDestinationSpecificVisibility();
                }
            }
        }

        /// <summary>
        /// Selected Call Profile in case of editing activity or creating one.
        /// </summary>
        public CallProfileViewModel SelectedCallProfile
        {
            get { return _selectedCallProfile; }
            set { Set(ref _selectedCallProfile, value); }
        }

        /// <summary>
        /// Can the user select a different callprofile or is it locked?
        /// </summary>
        public bool IsCallProfileEnabled
        {
            get { return _isCallProfilesEnabled; }
            set { Set(ref _isCallProfilesEnabled, value); }
        }

        /// <summary>
        /// Visibility of combomenu for Call Profiles.
        /// </summary>
        public bool IsCallProfileVisible
        {
            get { return _isCallProfileVisible; }
            set { Set(ref _isCallProfileVisible, value); }
        }

        /// <summary> 
        /// Selected activity template in case of creating a new diversion
        /// </summary>
        public IActivityTemplate SelectedActivityTemplate
        {
            get { return _selectedActivityTemplate; }
            set
            {
                // A changed selection resets the editor to that template's defaults, including
                // while an activity is being edited.
                if(Set(ref _selectedActivityTemplate, value))
                {
                    LoadActivityTemplateAsync(value);
                }
            }
        }

        public bool ActivityTemplatesEnabled
        {
            get { return _activityTemplatesEnabled; }
            set { Set(ref _activityTemplatesEnabled, value); }
        }

        /// <summary>
        /// Use OpenPhone diversion.
        /// </summary>
        public bool OpenPhone
        {
            get { return _openPhone; }
            set
            {
                // OpenPhone is one of the triggers for recomputing whether the Specific address
                // entry is shown.
                if (Set(ref _openPhone, value))
                    EvaluateDestinationSpecificVisibility();
            }
        }

        /// <summary>
        /// Use UntilFurtherNotice diversion.
        /// </summary>
        public bool UntilFurtherNotice
        {
            get { return _untilFurtherNotice; }
            set
            {
                // Choosing until-further-notice can hide the end date/time panel; see
                // EvaluateToDateTimeVisibility.
                if (Set(ref _untilFurtherNotice, value))
                    EvaluateToDateTimeVisibility();
            }
        }

        /// <summary>
        /// Use NextWorkDay diversion.
        /// </summary>
        public bool NextWorkDay
        {
            get { return _nextWorkDay; }
            set
            {
                // Same effect on the end panel as UntilFurtherNotice.
                if (Set(ref _nextWorkDay, value))
                    EvaluateToDateTimeVisibility();
            }
        }

        public bool DivertWithTitleVisible
        {
            get { return _divertWithTitleVisible; }
            set
            {
                Set(ref _divertWithTitleVisible, value);
            }
        }

        /// <summary>
        /// Is Open phone diversion enabled based on the diversion type?
        /// </summary>
        public bool OpenPhoneVisible
        {
            get { return _openPhoneVisible; }
            set
            {
                // Availability of the options feeds EvaluateToDateTimeVisibility, which hides the
                // end panel only when an option is both available and chosen.
                if (Set(ref _openPhoneVisible, value))
                    EvaluateToDateTimeVisibility();
            }
        }

        /// <summary>
        /// Is NextWorkDay diversion enabled based on the diversion type?
        /// </summary>
        public bool NextWorkDayVisible
        {
            get { return _nextWorkDayVisible; }
            set
            {
                if (Set(ref _nextWorkDayVisible, value))
                    EvaluateToDateTimeVisibility();
            }
        }

        /// <summary>
        /// Is UntilFurtherNotice diversion enabled based on the diversion type?
        /// </summary>
        public bool UntilFurtherNoticeVisible
        {
            get { return _untilFurtherNoticeVisible; }
            set
            {
                if (Set(ref _untilFurtherNoticeVisible, value))
                    EvaluateToDateTimeVisibility();
            }
        }

        /// <summary>
        /// Show from datetime panel.
        /// </summary>
        public bool FromDateTimeVisible
        {
            get { return _fromDateTimeVisible; }
            set { Set(ref _fromDateTimeVisible, value); }
        }

        /// <summary>
        /// Show to datetime panel.
        /// </summary>
        public bool ToDateTimeVisible
        {
            get { return _toDateTimeVisible; }
            set { Set(ref _toDateTimeVisible, value); }
        }

        /// <summary>
        /// Show from date entry?
        /// </summary>
        public bool FromDateVisible
        {
            get { return _fromDateVisible; }
            set { Set(ref _fromDateVisible, value); }
        }

        /// <summary>
        /// Show from time entry?
        /// </summary>
        public bool FromTimeVisible
        {
            get { return _fromTimeVisible; }
            set { Set(ref _fromTimeVisible, value); }
        }

        /// <summary>
        /// Show to date entry?
        /// </summary>
        public bool ToDateVisible
        {
            get { return _toDateVisible; }
            set { Set(ref _toDateVisible, value); }
        }

        /// <summary>
        /// Show to time entry?
        /// </summary>
        public bool ToTimeVisible
        {
            get { return _toTimeVisible; }
            set { Set(ref _toTimeVisible, value); }
        }

        /// <summary>
        /// Show destination entry panel.
        /// </summary>
        public bool DestinationVisible
        {
            get { return _destinationVisible; }
            set { Set(ref _destinationVisible, value); }
        }

        /// <summary>
        /// Show destination specific entry?
        /// </summary>
        public bool DestinationSpecificVisible
        {
            get { return _destinationSpecificVisible; }
            set { Set(ref _destinationSpecificVisible, value); }
        }

        /// <summary>
        /// Create/update command for view binding.
        /// </summary>
        public DelegateCommand CreateCommand
        {
            get { return _createCommand; }
            set { Set(ref _createCommand, value); }
        }

        /// <summary>
        /// Cancel command for view binding.
        /// </summary>
        public DelegateCommand CancelCommand
        {
            get { return _cancelCommand; }
            set { Set(ref _cancelCommand, value); }
        }

        /// <summary>
        /// Title of the activity editor UI.
        /// </summary>
        public string ViewTitle
        {
            get { return _viewTitle; }
            private set { Set(ref _viewTitle, value); }
        }

        public string Title
        {
            get { return _title; }
            private set { Set(ref _title, value); }
        }

        public string Subject
        {
            get { return _subject; }
            set { Set(ref _subject, value); }
        }

        public PropertyPermission SubjectPermissions
        {
            get { return _subjectPermissions; }
            set { Set(ref _subjectPermissions, value); }
        }

        public bool DeviceClassesEnabled
        {
            get { return _deviceClassesEnabled; }
            set { Set(ref _deviceClassesEnabled, value); }
        }

        public bool ForFixedDevices
        {
            get { return _forFixedDevices; }
            set { Set(ref _forFixedDevices, value); }
        }

        public bool ForMobileDevices
        {
            get { return _forMobileDevices; }
            set { Set(ref _forMobileDevices, value); }
        }

        #region Initialization of the user control

        /// <summary>
        /// Initialize the control for creation of a new activity.
        /// </summary>
        public void CreateActivity(IUser user)
        {
            // A null user throws before any state changes. _activity is not reset here: it is null
            // after a previous Close, and if it were still set, OnCreateActivity would update it
            // instead of creating a new activity.
            _targetUser = user ?? throw new ArgumentNullException(nameof(user));

            ViewTitle = Resources.CreateActivityTitle;
            CreateButtonTitle = Resources.CommandCreateTitle;

            // Opening is raised before the templates load, and Show comes last. The template
            // selection, and with it the default values, may arrive later if the templates have to
            // be fetched.
            Opening?.Invoke(this, EventArgs.Empty);

            // Emptied first so that the combobox does not show an earlier session's list while
            // loading.
            ActivityTemplates.Clear();
            // Fill in activity template combobox and select one of those.
            LoadAndSelectActivityTemplates(null);

            Show();
        }

        /// <summary>
        /// Initialize the control for updating/editing an activity.
        /// </summary>
        public void LoadActivityForEdit(IUser user, IActivity activity)
        {
            // Cleared so that a template from an earlier create session is not passed to
            // UpdateAsync. LoadAndSelectActivityTemplates assigns the activity's own template
            // later.
            _activityTemplate = null;
            // Null checks come before any state is changed, except that _activityTemplate has
            // already been cleared.
            _activity = activity ?? throw new ArgumentNullException(nameof(activity));
            _targetUser = user ?? throw new ArgumentNullException(nameof(user));

            ViewTitle = Resources.ActivityEditorEditDiversion;
            CreateButtonTitle = Resources.CommandUpdateTitle;

            Opening?.Invoke(this, EventArgs.Empty);

            var template = activity.ActivityTemplate;
            // With cached templates this applies the template defaults synchronously, and the
            // lines below overwrite them. When loading is needed, it returns at its await and
            // later only sets the selection and the call profiles.
            LoadAndSelectActivityTemplates(template);

            Title = activity.Title;
            OpenPhone = activity.OpenPhone;
            UntilFurtherNotice = activity.UntilFurtherNotice;
            NextWorkDay = activity.NextWorkDay;
            OpenPhoneVisible = activity.OpenPhoneAllowed;
            UntilFurtherNoticeVisible = activity.UntilFurtherNoticeAllowed;
            NextWorkDayVisible = activity.NextWorkDayAllowed;

            // Assignment runs right to left. FromTime composes From with the old FromDate, then
            // FromDate composes it again with the new time. Finally From is set to the activity's
            // exact value, seconds included.
            From = FromDate = FromTime = activity.From;
            FromDateVisible = activity.FromDateAllowed;
            FromTimeVisible = activity.FromTimeAllowed;

            // Same chain for To. With a null activity.To, ToTime and ToDate each compose a value
            // from the current time, and the final assignment sets To back to null.
            To = ToDate = ToTime = activity.To;
            ToDateVisible = activity.ToDateAllowed;
            ToTimeVisible = activity.ToTimeAllowed;

            Subject = activity.Subject;
            SubjectPermissions = activity.SubjectPermissions;

            // The activity's permission replaces the user-based value set in the constructor.
            DeviceClassesEnabled = activity.AllowSetDeviceClasses;
            ForFixedDevices = activity.ForFixedDevices;
            ForMobileDevices = activity.ForMobileDevices;

            // Load dynamic fields as possible destinations before we mark the selected destination.
            LoadDynamicFieldDestinations();
            // The list is rebuilt after the cache is filled, so the dynamic-field items can be
            // matched below.
            EvaluatePossibleDestinations();
            
            // Preselect call profile on loading.
            string currentCallProfileId = activity?.CallProfile?.ObjectId;
            if (!string.IsNullOrWhiteSpace(currentCallProfileId))
            {
                // Matched by ObjectId. If the profiles are still loading, nothing matches here,
                // and LoadCallProfiles selects the activity's profile once they arrive.
                var selectedProfile = CallProfiles.FirstOrDefault(p => p.ObjectId == currentCallProfileId);
                if (selectedProfile != null)
                    SelectedCallProfile = selectedProfile;
            }

            // Now we can select a destination, if it's a dynamic field it must be in the list otherwise it stays voicemail.
            bool foundDynamicFieldDestination = false;
            // Compares the override with each destination number after stripping spaces, dashes
            // and parentheses, ignoring case. For example, "(12) 3-4" matches "1234".
            if (_dynamicFieldsLoaded && activity.HaveOverrideDestination)
            {
                var cleanedOverride = CleanAddress(activity.DestinationOverride);
                foreach (var d in Destinations)
                {
                    if (!d.HaveDestination)
                        continue;
                    
                    if (!string.Equals(CleanAddress(d.Destination), cleanedOverride, StringComparison.InvariantCultureIgnoreCase)) 
                        continue;
                    
                    SelectedDestination = d;
                    foundDynamicFieldDestination = true;
                    break;
                }
            }

            DestinationSpecificVisible = activity.DestinationOverrideAllowed && SelectedDestination.DestinationType == DivertDestinationType.Specific;
            // The setter recomputes DestinationSpecificVisible from the current selection, and the
            // evaluation two lines down does so again.
            DestinationSpecific = activity.DestinationOverride;

            EvaluateDestinationSpecificVisibility();
            EvaluateFromDateTimeVisibility();
            EvaluateToDateTimeVisibility();

            if (!foundDynamicFieldDestination)
            {
                // A typed override selects Specific when the activity allows one, otherwise
                // voicemail is chosen. The text is kept only when Specific is selected.
                SelectDestinationWithType((activity.DestinationOverrideAllowed && !string.IsNullOrWhiteSpace(activity.DestinationOverride)) ? DivertDestinationType.Specific : DivertDestinationType.Voicemail);
                // Set after SelectDestinationWithType, because a change of selection clears
                // DestinationSpecific.
                DestinationSpecific = SelectedDestination.DestinationType == DivertDestinationType.Specific ? activity.DestinationOverride : "";
            }

            // Subscribed only after all fields are filled. Uninitialize removes the handler again.
            activity.PropertyChanged += OnActivity_PropertyChanged;

            LogMe();

            Show();
        }

        /// <summary>
        /// Runs synchronously and resets every editor field to the template's defaults. A null
        /// template only clears _activityTemplate.
        /// </summary>
        public void LoadActivityTemplateAsync(IActivityTemplate template)
        {
            _activityTemplate = template;
            if (template == null)
                return;

            // If the list holds a different object with the same ObjectId, the setter sees a
            // change and runs this method again with that object. With the same object, nothing
            // changes.
            var selectedTemplate = ActivityTemplates.FirstOrDefault(a => a.ObjectId == template.ObjectId);
            if (selectedTemplate != null)
                SelectedActivityTemplate = selectedTemplate;

            Title = template.Title;
            OpenPhoneVisible = template.AllowOpenPhone;
            UntilFurtherNoticeVisible = template.AllowUntilFurtherNotice;
            NextWorkDayVisible = template.AllowNextWorkDay;

            // The start is set to the current time through the same right-to-left chain as in
            // LoadActivityForEdit.
            From = FromDate = FromTime = DateTime.Now;
            FromDateVisible = template.AllowFromDate;
            FromTimeVisible = template.AllowFromTime;

            var dateTime = DateTime.Now;
            // The default end is the current time plus the template's relative offset. For
            // example, 09:15 with a 2-hour offset gives 11:15.
            To = ToDate = ToTime = dateTime.Add(template.DefaultRelativeTime);
            ToDateVisible = template.AllowToDate;
            ToTimeVisible = template.AllowToTime;

            OpenPhone = template.DefaultOpenPhone;
            UntilFurtherNotice = template.DefaultUntilFurtherNotice;
            NextWorkDay = template.DefaultNextWorkDay;
            DestinationSpecific = "";

            // Overwritten by EvaluateDestinationSpecificVisibility below.
            DestinationSpecificVisible = false;

            DeviceClassesEnabled = template.AllowSetDeviceClasses;
            ForFixedDevices = template.DefaultForFixedDevices;
            ForMobileDevices = template.DefaultForMobileDevices;
            // Force something to be selected! If some fubar client/server combination left it unselected.
            if (!ForMobileDevices && !ForFixedDevices)
                ForFixedDevices = true;

            EvaluateFromDateTimeVisibility();
            EvaluateToDateTimeVisibility();

            EvaluateDestinationSpecificVisibility();
            DivertWithTitleVisible = OpenPhoneVisible || UntilFurtherNoticeVisible || NextWorkDayVisible;

            LoadCallProfiles(template);
            // Does nothing if the cache was already built this session.
            LoadDynamicFieldDestinations();
            EvaluatePossibleDestinations();

            // A new template always starts with voicemail. If the selection changes, the setter
            // clears the typed address.
            SelectDestinationWithType(DivertDestinationType.Voicemail);
            // The permission comes from the logged-on client user, not from _targetUser.
            SubjectPermissions = ModuleMainWindowModule.Client.CurrentUser.ActivitySubjectPermission;

            var source = _activity;
            // When the template is changed while editing, the activity's subject is kept if the
            // user has any subject permission and the activity has a subject. Otherwise the
            // subject is cleared.
            if (source != null && _subjectPermissions != PropertyPermission.None && source.HaveSubject)
            {
                Subject = source.Subject;
            }
            else
            {
                Subject = "";
            }

            LogMe();
        }

        private async void LoadCallProfiles(IActivityTemplate template)
        {
            // The profile combobox shows only when the target user's activity service reports
            // call-profile support.
            IsCallProfileVisible = _targetUser?.ActivityService?.SupportsCallProfiles == true;

            // The "Standard" entry always comes first, ahead of the user's profiles.
            var profileViewModels = new List<CallProfileViewModel> { _defaultCallProfileMenuItem };
            var userCallProfiles = _targetUser?.CallProfileService.CallProfiles;
            // The activity being edited, if any, when the load starts.
            var editedActivity = _activity;
            bool loadedLater = false;
            // The service is queried only when no profiles are cached. If the load fails, the
            // empty cached sequence stays and only "Standard" is listed.
            if (!userCallProfiles.Any())
            {
                loadedLater = true;
                bool query = await _targetUser.CallProfileService.LoadCallProfilesAsync();
                if (query)
                {
                    userCallProfiles = _targetUser.CallProfileService.CallProfiles;
                }
            }

            if (userCallProfiles != null)
            {
                foreach (var profile in userCallProfiles)
                {
                    var profileViewModel = new CallProfileViewModel(profile);
                    profileViewModels.Add(profileViewModel);
                }
            }

            CallProfiles.Clear();
            CallProfiles.AddRange(profileViewModels);

            // The template's profile is the default. The condition below can replace it with the
            // edited activity's own profile.
            var defaultProfile = template.CallProfile;
            // While editing, the activity's own profile is kept when the profiles arrive later or
            // the template is the activity's own.
            if (editedActivity?.CallProfile != null && editedActivity == _activity && (loadedLater || editedActivity.ActivityTemplate?.ObjectId == template.ObjectId))
                defaultProfile = editedActivity.CallProfile;
            if (defaultProfile != null)
            {
                // Select default profile.
                CallProfileViewModel defaultCallProfileViewModel = CallProfiles.FirstOrDefault(p => p.ObjectId == defaultProfile.ObjectId);
                SelectedCallProfile = defaultCallProfileViewModel;
            }
            else
            {
                SelectedCallProfile = _defaultCallProfileMenuItem;
            }
        }

        /// <summary>
        /// Reset fields and properties.
        /// </summary>
        private void Uninitialize()
        {
            if (_activity != null)
            {
                _activity.PropertyChanged -= OnActivity_PropertyChanged;
                _activity = null;
            }

            Title = "";
            CreateButtonTitle = "";
            ViewTitle = "";

            // Cleared so that the next session reads the user's dynamic fields again.
            _dynamicFieldsLoaded = false;
            _dynamicFieldsAdded = false;
        }

        #endregion

        #region Date/Time handling

        /// <summary>
        /// Combine specific date and time values to get a full datetime value.
        /// </summary>
        private DateTime ComposeDateTime(DateTime? date, DateTime? time)
        {
            if (_log.IsVerboseEnabled)
                _log.Verbose($"Composing DateTime from Date:'{date}' Time:'{time}'.");

            var now = DateTime.Now;

            int year = date?.Year ?? now.Year;
            int month = date?.Month ?? now.Month;
            int day = date?.Day ?? now.Day;

            int hour = time?.Hour ?? now.Hour;
            int minute = time?.Minute ?? now.Minute;

            var composed = new DateTime(year, month, day, hour, minute, 0);

            if (_log.IsVerboseEnabled)
                _log.Verbose($"  Composed '{composed}'.");

            return composed;
        }

        /// <summary>
        /// Evaluate fromdatetimevisibility based on configuration in the UI.
        /// </summary>
        private void EvaluateFromDateTimeVisibility()
        {
            // The start panel shows when either the date entry or the time entry is allowed.
            FromDateTimeVisible = FromDateVisible || FromTimeVisible;
        }

        /// <summary>
        /// Evaluate todatetimevisibility based on configuration in the UI.
        /// </summary>
        private void EvaluateToDateTimeVisibility()
        {
            // Intentional; if until further notice/next work day are enabled we will not enable now.
            if ((UntilFurtherNoticeVisible && UntilFurtherNotice) ||
                (NextWorkDayVisible && NextWorkDay))
            {
                ToDateTimeVisible = false;
                return;
            }

            // Otherwise it shows when the end date or the end time entry is allowed.
            ToDateTimeVisible = ToDateVisible || ToTimeVisible;
        }

        /// <summary>
        /// Check if destination specific should change value because of destination
        /// selection combobox.
        /// </summary>
        private void EvaluateDestinationSpecificVisibility()
        {
            // Shown only while the destination panel is visible and the Specific item is selected.
            // A null selection gives false.
            DestinationSpecificVisible = DestinationVisible && SelectedDestination?.DestinationType == DivertDestinationType.Specific;
        }

        /// <summary>
        /// Select a destination with a specific type.
        /// </summary>
        private void SelectDestinationWithType(DivertDestinationType destinationType)
        {
            // Picks the first item of the given type. If no such item exists, for instance
            // Specific when overrides are not allowed, the current selection is left unchanged.
            foreach (var d in Destinations)
            {
                if (d.DestinationType != destinationType)
                    continue;

                SelectedDestination = d;
                break;
            }
        }

        /// <summary>
        /// Load dynamic fields from user.
        /// </summary>
        private void LoadDynamicFieldDestinations()
        {
            // Builds the cache once per session; changes to the user's fields are picked up only
            // after Uninitialize.
            if (_dynamicFieldsLoaded)
                return;

            var user = _targetUser;
            if (user == null)
            {
                _log.Warn("No user returned when updating dynamicfield destinations");
                return;
            }

            _dynamicFieldDestinationItems.Clear();
            foreach (var d in user.Dynamicfields)
            {
                // Only phone-number fields become destinations. Each item's title combines the
                // field's title and value, and the value itself is used as the divert target.
                if (!d.IsPhoneNumber)
                    continue;

                _dynamicFieldDestinationItems.Add(new DivertDestinationItem
                {
                    Title = d.Title + " (" + d.Value + ")",
                    DestinationType = DivertDestinationType.DynamicField,
                    Destination = d.Value
                });
            }

            _dynamicFieldsLoaded = true;
        }

        /// <summary>
        /// Evaluate possible destinations list based on existing diversion or not.
        /// </summary>
        private void EvaluatePossibleDestinations()
        {
            // Rebuilt from scratch in a fixed order: voicemail, then Specific when overrides are
            // allowed, then the dynamic-field items.
            Destinations.Clear();

            _dynamicFieldsAdded = false;

            var activity = _activity;
            var template = _activityTemplate;
            
            Destinations.Add(_destinationItemVoicemail);

            // The edited activity's permission takes precedence; the template's is used only while
            // creating.
            if (activity != null)
            {
                if (!activity.DestinationOverrideAllowed && Destinations.Contains(_destinationItemSpecific))
                {
                    Destinations.Remove(_destinationItemSpecific);
                    SelectedDestination = _destinationItemVoicemail;
                }
                else if (activity.DestinationOverrideAllowed && !Destinations.Contains(_destinationItemSpecific))
                {
                    Destinations.Add(_destinationItemSpecific);
                }
            }
            else if (template != null)
            {
                if (!template.AllowDestinationOverride && Destinations.Contains(_destinationItemSpecific))
                {
                    Destinations.Remove(_destinationItemSpecific);
                    SelectedDestination = _destinationItemVoicemail;
                }
                else if (template.AllowDestinationOverride && !Destinations.Contains(_destinationItemSpecific))
                {
                    Destinations.Add(_destinationItemSpecific);
                }
            }

            // The dynamic-field items appear only after LoadDynamicFieldDestinations has run in
            // this session.
            if (_dynamicFieldsLoaded && !_dynamicFieldsAdded)
            {
                Destinations.AddRange(_dynamicFieldDestinationItems);
                _dynamicFieldsAdded = true;
            }

            // A list with one entry is auto-selected and locked. For example, a template that
            // disallows overrides, with no dynamic fields loaded, leaves only voicemail and a
            // disabled combobox.
            if (Destinations.Count == 1)
            {
                SelectedDestination = Destinations[0];
                DestinationEnabled = false;
            }
            else
            {
                DestinationEnabled = true;
            }

            // Runs last so that a selection missing from the rebuilt list falls back to voicemail.
            EvaluateSelectedDestinationItem();
        }

        #endregion

        /// <summary>
        /// Cleanup a number for comparing purposes.
        /// </summary>
        public static string CleanAddress(string address)
        {
            // Strips spaces, dashes and parentheses so that numbers written differently compare
            // equal; null stays null. For example, "(0) 1-2" becomes "012".
            return address?.Replace(" ", "").Replace("-", "").Replace("(", "").Replace(")", "");
        }

        /// <summary>
        /// Check of the currently selected destination is valid, otherwise select voicemail (so something is ALWAYS set).
        /// </summary>
        private void EvaluateSelectedDestinationItem()
        {
            // Voicemail is added first on every rebuild, so this fallback is always present in the
            // list.
            if (!Destinations.Contains(SelectedDestination))
                SelectedDestination = _destinationItemVoicemail;
        }

        /// <summary>
        /// Log properies of this object.
        /// </summary>
        private void LogMe()
        {
            // Writes nothing unless verbose logging is enabled.
            if (!_log.IsVerboseEnabled)
                return;

            // The first line reports UPDATE with the activity id when editing, or CREATE with the
            // template id when creating.
            if (_activity != null)
                _log.Verbose($"ActivityEditor UPDATE loaded for '{_activity.ObjectId}' '{Title}' '{From.ToLocalTime()}' - '{To?.ToLocalTime()}'.");
            else if (_activityTemplate != null)
                _log.Verbose($"ActivityEditor CREATE loaded for '{_activityTemplate.ObjectId}' '{Title}' '{From.ToLocalTime()}' - '{To?.ToLocalTime()}'.");

            _log.Verbose($"  OpenPhone={OpenPhone}, UFN={UntilFurtherNotice}, NWD={NextWorkDay}, OpenPhoneVisible={OpenPhoneVisible}, UFNVisible={UntilFurtherNoticeVisible}, NWDVisible={NextWorkDayVisible}.");
            _log.Verbose($"  FromDateVisible={FromDateVisible}, FromTimeVisible={FromTimeVisible}, FromDateTimeVisible={FromDateTimeVisible}.");
            _log.Verbose($"  ToDateVisible={ToDateVisible}, ToTimeVisible={ToTimeVisible}, ToDateTimeVisible={ToDateTimeVisible}.");
            _log.Verbose($"  DestinationSpecific='{DestinationSpecific}', DestinationSpecificVisible={DestinationSpecificVisible}.");
        }

        protected override void Dispose(bool disposing)
        {
            // Repeated calls after a disposing call do nothing.
            if (_disposed)
                return;

            if (disposing)
            {
                _targetUser = null;
                // Detaches from the client, which would otherwise keep calling
                // Client_LogonStateChanged on this instance.
                ModuleMainWindowModule.Client.LogonStateChanged -= Client_LogonStateChanged;
            }

            // Only a disposing call marks the instance disposed, so a later Dispose(true) still
            // unsubscribes.
            _disposed = disposing;
            base.Dispose(disposing);
        }
    }
}
