/*
 * Edits one schedule event item in a pop-up editor. Open copies the item's times, description,
 * open-phone flag, device classes, call profile and redirect destination into bindable properties,
 * and the close command writes them back to the item. Activity templates and call profiles come
 * from the target user's services and may be fetched asynchronously. When templates arrive late,
 * the item is loaded a second time so its own values override the template defaults. IsInitialized
 * stays false while loading, which keeps copied values and defaults from marking the parent
 * schedule modified.
 */
using Welnolin;
using Prism.Commands;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Services;
using ModuleMainWindow.CallWindow2;
using LanbeNo.Ui.Infrastructure.Properties;

namespace ModuleMainWindow.Schedule
{
    /// <summary>
    /// One instance is reused: each Open fills it from an item, and InternalClose clears the item
    /// reference and resets the destination provider so the next Open starts fresh.
    /// </summary>
    public sealed class EventItemEditViewModel : BaseViewModel
    {
        private readonly LogWriter _log;
        private bool _disposed;
        private IUser _targetUser;
        /// <summary>
        /// The item being edited. It is null while the editor is closed, which also stops a late
        /// template load from reapplying values.
        /// </summary>
        private EventItemViewModel _eventItemViewModel;
        /// <summary>
        /// The template last passed to LoadActivityTemplate. Destination evaluation uses it, and it
        /// is set even when that template is null.
        /// </summary>
        private IActivityTemplate _activityTemplate;

        public EventItemEditViewModel(bool startOutAsHidden = false)
        {
            var log = Platform.Current.GetLogWriter("ContentService");
            _log = log["EventItemEditViewModel"];

            ViewTitle = Resources.EditBreak;

            // must set the visible like this because this point can be reached before the application is flagged as logged in
            if (startOutAsHidden)
                this.Hide();
            else
                this.Show();

            // The close command saves. The public Close method closes without saving.
            _closeCommand = new DelegateCommand(OnClose);

            _destinationProvider = new DiversionDestinationProvider();
            _destinationVisible = true;
            // The "Standard" entry wraps no service profile. LoadCallProfiles always puts it first
            // and uses it as the last fallback.
            _defaultCallProfileMenuItem = new CallProfileViewModel("Standard", null);

            ((IClientAuthentication)ModuleMainWindowModule.Client).LogonStateChanged += Client_LogonStateChanged;
        }

        private void Client_LogonStateChanged(object sender, LogonStateEventArgs e)
        {
            // When the client logs back on automatically while the editor is open,
            // the editor is closed without saving.
            if (e.NewState != LogonState.LoggedOn)
                return;
            if (!IsVisible)
                return;

            // force close
            LanbeNoObject.RunOnUiThread(c => InternalClose(c), false, "Client_LogonStateChanged");
        }

        #region Commands

        /// <summary>
        /// Runs for every property change on the open item, including the start and end time writes
        /// made by this editor's own setters.
        /// </summary>
        private void OnEventItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_log.IsVerboseEnabled)
                _log.Verbose("OnActivity_PropertyChanged('" + e.PropertyName + "').");

            DivertWithTitleVisible = OpenPhoneVisible;
            _destinationProvider.EvaluatePossibleDestinations(_activityTemplate);
            EvaluateDestinationSpecificVisibility();
        }

        #endregion

        #region Events

        public event EventHandler Opening;

        public event EventHandler Closing;

        #endregion

        /// <summary>
        /// The schedule page whose modified state follows the edits.
        /// </summary>
        public DiversionContentScheduleViewModel Parent { get; set; }

        #region Methods

        /// <summary>
        /// Bound through CloseCommand, so closing from the view keeps the edits.
        /// </summary>
        private void OnClose()
        {
            InternalClose(true);
        }

        public void Close()
        {
            InternalClose(false);
        }

        /// <summary>
        /// Unsubscribes from the item first, so writing the edited values back does not re-enter
        /// OnEventItem_PropertyChanged. After the optional save it raises Closing, hides the editor
        /// and clears the per-open state.
        /// </summary>
        private void InternalClose(bool saveChanges)
        {
            LanbeNoObject.ThrowIfNotCalledFromUiThread(nameof(InternalClose));

            var item = _eventItemViewModel;

            if (item != null)
            {
                item.PropertyChanged -= OnEventItem_PropertyChanged;
            }

            // The destination mapping has three cases: none or voicemail clears both number
            // fields, the "specific" entry copies the typed text into both, and any other entry
            // uses its own destination and title.
            if (saveChanges)
            {
                item.StartTime = StartTime.ToShortTimeString();
                item.EndTime = EndTime.ToShortTimeString();

                var template = SelectedActivityTemplate;
                item.ActivityTemplate = template;

                // Set fallback description to template name
                var description = Description;
                // Example: an empty description with a template titled "Lunch" is saved as
                // "Lunch". If the template is also null, the description stays empty.
                if (string.IsNullOrEmpty(description))
                    description = template?.Title;

                item.Description = description;
                item.IsOpenDiversion = OpenPhone;

                item.ForFixedDevices = ForFixedDevices;
                item.ForMobileDevices = ForMobileDevices;

                item.CallProfile = SelectedCallProfile?.CallProfile;

                var destinationItem = SelectedDestination;

                // Handle REDIRECT_TO_VOICEMAIL and NO_REDIRECT_NUMBER
                if (destinationItem == null || destinationItem == _destinationProvider.DestinationItemVoicemail)
                {
                    item.RedirectNumber = "";
                    item.RedirectNumberDisplayName = "";
                }
                else if (destinationItem == _destinationProvider.DestinationItemSpecific)
                {
                    // Use value from DestinationSpecific
                    item.RedirectNumber = DestinationSpecific.OrEmpty();
                    item.RedirectNumberDisplayName = DestinationSpecific.OrEmpty();
                }
                else
                {
                    // Redirect number could be an existing redirect number or some other type of DivertDestinationItem ,
                    // ensure that the redirect number value is set from the destination item
                    item.RedirectNumber = destinationItem.Destination.OrEmpty();
                    item.RedirectNumberDisplayName = destinationItem.Title.OrEmpty();
                }

                item.UpdateStatusText();
            }

            if (Closing != null)
                Closing(this, EventArgs.Empty);
        
            this.Hide();

            _destinationProvider.Reset();
            _eventItemViewModel = null;

            // With IsInitialized false, later setter calls no longer reach SetModified until the
            // next Open finishes.
            IsInitialized = false;

            Deactivated();
        }

        #endregion

        #region Properties

        public bool ViewTitleReturnVisible { get { return false; } }

        public EventItemViewModel EventItem
        {
            get { return _eventItemViewModel; }
            set { Set(ref _eventItemViewModel, value); }
        }

        public bool DestinationEnabled
        {
            get { return _destinationEnabled; }
            set { Set(ref _destinationEnabled, value); }
        }

        public string Description
        {
            get { return _description; }
            set
            {
                if (Set(ref _description, value))
                    SetModified();
            }
        }

        /// <summary>
        /// Writes through to the open item as soon as the value changes, before any save. It
        /// therefore needs an item to be open.
        /// </summary>
        public DateTime StartTime
        {
            get { return _startTime; }
            set
            {
                if (Set(ref _startTime, value))
                {
                    _eventItemViewModel.StartTime = value.ToShortTimeString();
                    SetModified();
                }
            }
        }

        public DateTime EndTime
        {
            get { return _endTime; }
            set
            {
                if (Set(ref _endTime, value))
                {
                    _eventItemViewModel.EndTime = value.ToShortTimeString();
                    SetModified();
                }
            }
        }

        public string DestinationSpecific
        {
            get { return _destinationSpecific; }
            set
            {
                if (Set(ref _destinationSpecific, value))
                {
                    EvaluateDestinationSpecificVisibility();
                    SetModified();
                }
            }
        }

        public DivertDestinationItem SelectedDestination
        {
            get { return _selectedDestination; }
            set
            {
                if (Set(ref _selectedDestination, value))
                {
                    EvaluateDestinationSpecificVisibility();
                    SetModified();
                }
            }
        }

        public ObservableCollection<DivertDestinationItem> Destinations { get { return _destinationProvider.Destinations; } }
       
        public ObservableCollection<CallProfileViewModel> CallProfiles { get; } = new ObservableCollection<CallProfileViewModel>();

        public CallProfileViewModel SelectedCallProfile
        {
            get { return _selectedCallProfile; }
            set
            {
                if (Set(ref _selectedCallProfile, value))
                    SetModified();
            }
        }

        public bool IsCallProfileEnabled { get { return _isCallProfilesEnabled; } set { Set(ref _isCallProfilesEnabled, value); } }

        public bool IsCallProfileVisible { get { return _isCallProfileVisible; } set { Set(ref _isCallProfileVisible, value); } }

        public ObservableCollection<IActivityTemplate> ActivityTemplates { get; } = new ObservableCollection<IActivityTemplate>();

        /// <summary>
        /// A changed template reapplies all of its defaults (open phone, device classes, call
        /// profile, destination = voicemail) and overwrites what the user had set. Reselecting the
        /// same template does nothing, because Set reports no change.
        /// </summary>
        public IActivityTemplate SelectedActivityTemplate
        {
            get { return _selectedActivityTemplate; }
            set
            {
                if (Set(ref _selectedActivityTemplate, value))
                {
                    // Data has to be loaded into _selectedActivityTemplate before this
                    LoadActivityTemplate(value);
                    SetModified();
                }
            }
        }

        public bool OpenPhone
        {
            get { return _openPhone; }
            set
            {
                if (Set(ref _openPhone, value))
                {
                    EvaluateDestinationSpecificVisibility();
                    SetModified();
                }
            }
        }

        public bool DivertWithTitleVisible
        {
            get { return _divertWithTitleVisible; }
            set { Set(ref _divertWithTitleVisible, value); }
        }

        public bool OpenPhoneVisible
        {
            get { return _openPhoneVisible; }
            set { Set(ref _openPhoneVisible, value); }
        }

        public bool DestinationVisible
        {
            get { return _destinationVisible; }
            set { Set(ref _destinationVisible, value); }
        }

        public bool DestinationSpecificVisible
        {
            get { return _destinationSpecificVisible; }
            set { Set(ref _destinationSpecificVisible, value); }
        }

        public DelegateCommand CloseCommand
        {
            get { return _closeCommand; }
            set { Set(ref _closeCommand, value); }
        }

        public string ViewTitle
        {
            get { return _viewTitle; }
            private set { Set(ref _viewTitle, value); }
        }

        public bool DeviceClassesEnabled
        {
            get { return _deviceClassesEnabled; }
            set { Set(ref _deviceClassesEnabled, value); }
        }

        public bool ForFixedDevices
        {
            get { return _forFixedDevices; }
            set
            {
                if (Set(ref _forFixedDevices, value))
                    SetModified();
            }
        }

        public bool ForMobileDevices
        {
            get { return _forMobileDevices; }
            set
            {
                if (Set(ref _forMobileDevices, value))
                    SetModified();
            }
        }
        #endregion

        /// <summary>
        /// IsInitialized is false only for the duration of OpenInternal. The finally block restores
        /// it even if loading throws, so edits made afterwards mark the parent modified.
        /// </summary>
        public void Open(IUser user, EventItemViewModel eventItem)
        {
            _targetUser = user ?? throw new ArgumentNullException(nameof(user));
            EventItem = eventItem ?? throw new ArgumentNullException(nameof(eventItem));

            Activated();

            try
            {
                IsInitialized = false;

                OpenInternal(user, eventItem);
            }
            finally
            {
                IsInitialized = true;
            }
        }

        private void OpenInternal(IUser user, EventItemViewModel eventItem)
        {
            // Opening is raised before any property is filled.
            Opening?.Invoke(this, EventArgs.Empty);
        

            ActivityTemplates.Clear();

            var template = EventItem.ActivityTemplate;

            // If the user's templates are already cached, this runs to completion here and applies
            // the template defaults. The event values set in the lines below then override those
            // defaults. If templates must be fetched, the method returns at its await and finishes
            // later.
            LoadAndSelectActivityTemplate(template);
         
            Description = eventItem.Description;
            OpenPhone = eventItem.IsOpenDiversion;

            // Device class forwarding
            DeviceClassesEnabled = user.SupportsDeviceClassForwarding;
            // Overrides the template's defaults with the item's stored device classes, even when
            // both are false.
            ForFixedDevices = eventItem.ForFixedDevices;
            ForMobileDevices = eventItem.ForMobileDevices;

            _destinationProvider.LoadDynamicFieldDestinations();
            _destinationProvider.EvaluatePossibleDestinations(template);

            //Select existing Call Profile
            var currentCallProfileId = eventItem?.CallProfile?.ObjectId;

            if (!string.IsNullOrWhiteSpace(currentCallProfileId))
            {
                var profile = CallProfiles.FirstOrDefault(p => p.ObjectId == currentCallProfileId);

                if (profile != null)
                    SelectedCallProfile = profile;
            }


             // Select Destination
            DivertDestinationItem selectDestination = null;
            // select the destination item from list that matches the redirect number
            if (_destinationProvider.DynamicFieldsLoaded && eventItem.HaveRedirectNumber)
            {
                // clean the number
                var target = CleanAddress(eventItem.RedirectNumber);

                // find the item with a matching redirect number
                foreach (var item in Destinations)
                {
                    // Destination item must have a destination and it must match
                    if (item.HaveDestination && string.Equals(CleanAddress(item.Destination), target, StringComparison.InvariantCultureIgnoreCase))
                    {
                        selectDestination = item;
                        break;
                    }
                }
            }


            // select the destination we found
            if (selectDestination != null)
            {
                SelectedDestination = selectDestination;
            }
            // No matching redirect was found, handle fallback cases
            else
            {
                // Look for the entry for "Enter Destination", if it exists
                if (eventItem.HaveRedirectNumber)
                {
                    // The number is not in the list, so it is shown as free text in the "specific"
                    // entry. SelectDestinationWithType leaves the selection unchanged if no entry
                    // of that type exists.
                    SelectDestinationWithType(DivertDestinationType.Specific);
                    DestinationSpecific = eventItem.RedirectNumber;
                }
                else
                { 
                    // No specified destination, select for voicemail
                    SelectDestinationWithType(DivertDestinationType.Voicemail);
                }
            }
            EvaluateDestinationSpecificVisibility();
           
            // Time
            var now = DateTime.Now;

            var startTimeStr = eventItem.StartTime;
            DateTime startTime;

            // The item stores times as short time strings. A time-only string such as "14:30"
            // parses to today's date at 14:30.
            if (DateTime.TryParse(startTimeStr, out startTime))
            {
                StartTime = startTime;
            }
            else
            {
                // Unparsable or empty start and end times default to 12:00 and 13:00 today.
                // Through the setters, these defaults are also written into the item.
                StartTime = new DateTime(now.Year, now.Month, now.Day, 12, 0, 0);
            }

            var endTimeStr = eventItem.EndTime;
            DateTime endTime;
            if (DateTime.TryParse(endTimeStr, out endTime))
            {
                EndTime = endTime;
            }
            else
            {
                EndTime = new DateTime(now.Year, now.Month, now.Day, 13, 0, 0);
            }

            // Subscribed last, so the property writes made during loading do not trigger the
            // handler.
            eventItem.PropertyChanged += OnEventItem_PropertyChanged;

            Show();
        }




        /// <summary>
        /// Declared async void, so callers continue as soon as the first await is reached.
        /// Exceptions from the load are not observed by OpenInternal.
        /// </summary>
        private async void LoadAndSelectActivityTemplate(IActivityTemplate template)
        {
            var templates = _targetUser.ActivityService.ActivityTemplates;

            if (!templates.Any())
            { 
                // Captured before the await so the item can be compared afterwards. If the editor
                // was closed or reopened with another item meanwhile, the reload below is skipped.
                var eventItem = EventItem;
                var result = await _targetUser.ActivityService.LoadActivityTemplatesAsync();

                if (result)
                { 
                    templates = _targetUser.ActivityService.ActivityTemplates;
                }

                // Open has already applied the event's own values; load the same event again now
                // that templates are cached, so its values are applied over the template defaults.
                if (result && templates.Any() && eventItem != null && EventItem == eventItem)
                {
                    // Removed because OpenInternal subscribes again at its end. Without this, the
                    // handler would be attached twice.
                    eventItem.PropertyChanged -= OnEventItem_PropertyChanged;
                    try
                    {
                        IsInitialized = false;
                        OpenInternal(_targetUser, eventItem);
                    }
                    finally
                    {
                        IsInitialized = true;
                    }
                    return;
                }
            }
            
            // Evaluated for the previously loaded template, before the new template is selected
            // below.
            _destinationProvider.EvaluatePossibleDestinations(_activityTemplate);


            // Assigned to the field directly, bypassing the setter, so no change notification,
            // visibility update or modified flag results.
            _selectedDestination = Destinations[0];
         
            ActivityTemplates.Clear();
            ActivityTemplates.AddRange(templates);

            // An item without a template gets the first template of the user, or null if there are
            // none.
            if (template == null)
                template = templates.FirstOrDefault();

            SelectedActivityTemplate = template;
        }


        /// <summary>
        /// Public and also called from the SelectedActivityTemplate setter. A null template only
        /// clears _activityTemplate and leaves every other value as it was.
        /// </summary>
        public void LoadActivityTemplate(IActivityTemplate template)
        {
            _activityTemplate = template;

            if (template == null)
                return;

            OpenPhoneVisible = template.AllowOpenPhone;

            // Set default open device property
            OpenPhone = template.DefaultOpenPhone;

            DivertWithTitleVisible = OpenPhoneVisible;

            DestinationSpecific = "";
            DestinationSpecificVisible = false;
            
            DeviceClassesEnabled = template.AllowSetDeviceClasses;
            ForFixedDevices = template.DefaultForFixedDevices;
            ForMobileDevices = template.DefaultForMobileDevices;

            //if neither are set assume the fixed is true
            if (!ForFixedDevices && !ForMobileDevices)
                ForFixedDevices = true;

       
            EvaluateDestinationSpecificVisibility();
            // Started before the destination reload below. Its profile selection may complete
            // later, after the profiles are fetched.
            LoadCallProfiles(template);

            _destinationProvider.LoadDynamicFieldDestinations();
            _destinationProvider.EvaluatePossibleDestinations(_activityTemplate);

           
            // Every template change resets the destination to voicemail. OpenInternal later
            // replaces this with the item's own redirect when it has one.
            SelectDestinationWithType(DivertDestinationType.Voicemail);
        }


        private async void LoadCallProfiles(IActivityTemplate template)
        {
            // While Open runs, the event's stored profile takes precedence over the template default.
            var storedProfileId = IsInitialized ? null : EventItem?.CallProfile?.ObjectId;

            IsCallProfileVisible = _targetUser?.ActivityService?.SupportsCallProfiles == true;

            var profileViewModels = new List<CallProfileViewModel> { _defaultCallProfileMenuItem };

            // Profiles already cached by the service are used as they are. They are fetched only
            // when the cache is empty.
            var userCallProfiles = _targetUser.CallProfileService.CallProfiles;

            if (!userCallProfiles.Any())
            {
                var result = await _targetUser.CallProfileService.LoadCallProfilesAsync();

                if (result)
                {
                    userCallProfiles = _targetUser.CallProfileService.CallProfiles;
                }

            }


            if (userCallProfiles != null)
            {
                foreach (var item in userCallProfiles)
                {
                    CallProfileViewModel vm = new CallProfileViewModel(item);
                    profileViewModels.Add(vm);
                }

            }

            CallProfiles.Clear();
            CallProfiles.AddRange(profileViewModels);

            var defaultProfile = template.CallProfile;
            // Selection order: the item's stored profile while opening, then the template's
            // default profile, then "Standard". If the template's profile is not in the list, the
            // selection becomes null.
            var storedProfile = string.IsNullOrWhiteSpace(storedProfileId) ? null : CallProfiles.FirstOrDefault(p => p.ObjectId == storedProfileId);

            if (storedProfile != null)
            {
                SelectedCallProfile = storedProfile;
            }
            else if (defaultProfile != null)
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
        /// Example: DestinationVisible true with the "specific" entry selected shows the free-text
        /// field. Voicemail or no selection hides it.
        /// </summary>
        private void EvaluateDestinationSpecificVisibility()
        {
            DestinationSpecificVisible = DestinationVisible && SelectedDestination?.DestinationType == DivertDestinationType.Specific;
        }

        /// <summary>
        /// Picks the first entry of the given type.
        /// </summary>
        private void SelectDestinationWithType(DivertDestinationType destinationType)
        {
            foreach (var item in Destinations)
            {
                if (item.DestinationType == destinationType)
                {
                    SelectedDestination = item;
                    break;
                }
            }
        }

        /// <summary>
        /// This function cleans a phone number of any spaces, dashes or bracket characters.
        /// </summary>
        /// <param name="address">Phone number to clean up.</param>
        /// <returns></returns>
        public static string CleanAddress(string address)
        {
            // A null address returns null. Only spaces, dashes and round brackets are removed, so
            // "+49 (30) 12-3" becomes "+4930123".
            return address
                ?.Replace(" ", "")
                .Replace("-", "")
                .Replace("(", "")
                .Replace(")", "");
        }

        /// <summary>
        /// Parent must be assigned before any edit made after Open completes.
        /// </summary>
        private void SetModified()
        {
            if (IsInitialized)
                Parent.SetModifiedIfInitialized();
        }

        #region disposable
        protected override void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                // Detaches from the module-wide client, so its logon events no longer reach this
                // editor.
                _targetUser = null;
                ((IClientAuthentication)ModuleMainWindowModule.Client).LogonStateChanged -= Client_LogonStateChanged;
            }

            _disposed = disposing;

            base.Dispose(disposing);
        }
        #endregion

        private bool _openPhone;
        private DelegateCommand _closeCommand;
        private DateTime _startTime;
        private DateTime _endTime;
        private string _viewTitle;
        private bool _divertWithTitleVisible;
        private bool _openPhoneVisible;
        /// <summary>
        /// Set to true in the constructor. It gates DestinationSpecificVisible in
        /// EvaluateDestinationSpecificVisibility.
        /// </summary>
        private bool _destinationVisible;
        private bool _destinationEnabled;
        private bool _destinationSpecificVisible;
        private string _destinationSpecific;
        private DivertDestinationItem _selectedDestination;
        private readonly CallProfileViewModel _defaultCallProfileMenuItem;
        private CallProfileViewModel _selectedCallProfile;
        private bool _forFixedDevices;
        private bool _forMobileDevices;
        private bool _deviceClassesEnabled;
        private string _description;
        private bool _isCallProfilesEnabled = true;
        private bool _isCallProfileVisible = true;
        /// <summary>
        /// Owns the destination list that Destinations exposes. It is reset on every close.
        /// </summary>
        DiversionDestinationProvider _destinationProvider;
        private IActivityTemplate _selectedActivityTemplate;
    }
}
