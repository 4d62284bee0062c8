/*
 * Wraps a directory user data object as a bindable, monitored user for the UI. At construction it
 * copies names, extension, organisation fields and activity permissions from the data object and
 * its ACL, and creates per-user services (activities, calls, groups, routes, voicemail, recording
 * and others), each owned by this user. It stays current by listening to the data object, the
 * client context, image downloads, the call service's active call and a Teams-style status object,
 * raising change notifications as values move. Presence and line monitor updates from the base
 * class flow through OnAvailabilityStatusUpdated into presence fields, a three-colour aggregated
 * availability and a rate-limited activity reload, and Dispose unhooks the handlers and disposes
 * the services.
 */
using Welnolin.LanbeNo.DataObjects;
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Prism.Events;
using Prism.Commands;
using Prism.Regions;
using Unity;
using Welnolin.LanbeNo.Monitoring;
using Welnolin.LanbeNo.DataObjects.Classes;

using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Infrastructure.Helpers;
using LanbeNo.Ui.Infrastructure.Properties;
using Welnolin.LanbeNo.Presence;
using System.Net.NetworkInformation;
using System.Diagnostics;
using Welnolin;
using Welnolin.LanbeNo;
using Welnolin.LanbeNo.Softphone;
using System.Reflection;
using Welnolin.LanbeNo.Telephony;

namespace LanbeNo.Ui.Services
{
    /// <summary>
    /// Implements IUser on top of MonitoredUserBase. Users compare equal by ObjectId through
    /// Equals(IUser, IUser) and GetHashCode(IUser).
    /// </summary>
    public sealed class User : MonitoredUserBase, IUser
    {
        #region Private Members

        private bool _disposed = false;

        /// <summary>
        /// Assigned from outside through GroupMonitor. The setter only stores and logs it.
        /// </summary>
        MTGroupMonitor _groupMonitor;

        /// <summary>
        /// Source of identity, names, ACL and feature data. It is never null after construction,
        /// and its PropertyChanged and AttributeChanged events stay subscribed until Dispose.
        /// </summary>
        private readonly UserDataObject _userDataObject;

        /// <summary>
        /// Call last reported as active by CallService. OnCall_PropertyChanged is moved from call
        /// to call as this changes and is detached in Dispose.
        /// </summary>
        private ICall _activeCall;

        /// <summary>
        /// Each stays at the enum default when the ACL grants neither create nor read on the
        /// matching Subject property.
        /// </summary>
        private PropertyPermission _activitySubjectPermissions,
            _activityButtonSubjectPermissions;

        private string _firstName, _lastName;

        /// <summary>
        /// Teams-style status object whose values are mirrored into the Teams* properties. It is
        /// null when no status is attached.
        /// </summary>
        private MUcwaStatus _teamsStatus;

        private string _teamsActivity = "";

        private PresenceStatus _teamsAvailability;

        private string _teamsNote = "";

        private string _teamsLocation = "";

        /// <summary>
        /// Locked on itself because it is cleared and rebuilt from the client context's
        /// PropertyChanged handler while readers take snapshots through Dynamicfields.
        /// </summary>
        private readonly IList<IDynamicfield> _dynamicFields = new List<IDynamicfield>();

        private string _organizationName, _organizationalUnit, _organizationalTitle, _location;

        private bool _allowCreateActivities, _allowReadActivities;

        private bool _detailedActivityStatusEnabled;

        private MTelephonyDataStore _statistics;

        /// <summary>
        /// Calls returns a fresh copy of this list, so callers never hold or change the list
        /// itself.
        /// </summary>
        private readonly IList<ICall> _calls = new List<ICall>();

        /// <summary>
        /// Tick count at which ReloadUserActivities last started a load. It is used to allow at
        /// most one load per 1000 ms.
        /// </summary>
        private ulong _userDiversionStateUpdateRateLimiter;

        #endregion

        /// <summary>
        /// Fails fast on a null data object. Most initial values are written straight into fields,
        /// so no change notifications fire for them. Subscriptions to the client context, data
        /// object, image service and call service are made last, after all state is set.
        /// </summary>
        public User(
            UserDataObject userDataObject, 
            UserPrimaryFunction primaryFunction = UserPrimaryFunction.None
            , bool isIdentityUser = false
            )
        {
            _userDataObject = userDataObject ??
                              throw new ArgumentNullException(nameof(userDataObject));

            ObjectId = userDataObject.ObjectId;
            IsIdentityUser = isIdentityUser;

            SetMonitorPrefix("usr");

            // The gateway flag from the data object counts only for the identity user. Any other
            // user reports false.
            IsGWUser = isIdentityUser 
                && userDataObject.IsGWUser;

            // Every service receives this user as its owner. They must exist before the end of the
            // constructor, which reads CallService for the active call.
            ActivityService = new ActivityService<IUser>(this);
            ActivityButtonService = new ActivityButtonService<IUser>(this);
            CallProfileService = new CallProfileService<IUser>(this);
            CallService = new CallService<IUser>(this, isIdentityUser);
            CallHistoryService = new CallHistoryService<IUser>(this);
            GroupService = new GroupService<IUser>(this);
            RouteService = new RouteService<IUser>(this);
            VoicemailService = new VoicemailService<IUser>(this);
            CallRecordingService = new CallRecordingService<IUser>(this);

            PrimaryFunction = primaryFunction;

            Title = userDataObject.CommonName;
            Extension = userDataObject.Extension;
            ExtensionObj = new Extension(userDataObject.Extension, false);
            _firstName = userDataObject.GivenName;
            _lastName = userDataObject.Surname;
            _location = userDataObject.Location;
            _organizationalTitle = userDataObject.Title;
            // Takes the common name of the referenced "o" object, or an empty string when that
            // reference is missing.
            _organizationName = userDataObject.GetDataObjectReferenceSafe("o")?.CommonName ?? "";
            _organizationalUnit = userDataObject.OrganizationalUnit;
            // Kept in a local because it also decides the mobile device class state further down.
            var supportsDeviceClassForwarding = userDataObject.HasFeature(FeatureName.ForwardDeviceTypeTT);
            SupportsDeviceClassForwarding = supportsDeviceClassForwarding;
            AllowSetDeviceForwarding = userDataObject.ACL.CanCreateAttribute("activity", "deviceForwarding");
            _allowCreateActivities = userDataObject.ACL.CanCreate("activity");
            _allowReadActivities= userDataObject.ACL.CanRead("activity");

            // Create rights outrank read rights. A user who can create Subject gets ReadAndWrite,
            // and one who can only read it gets ReadOnly.
            if (userDataObject.ACL.CanCreateProperty("activity", "Subject"))
            {
                _activitySubjectPermissions = PropertyPermission.ReadAndWrite;
            }
            else if (userDataObject.ACL.CanReadProperty("activity", "Subject"))
            {
                _activitySubjectPermissions = PropertyPermission.ReadOnly;
            }

            // Uses the same create-over-read rule as above, applied to activity buttons instead of
            // activities.
            if (userDataObject.ACL.CanCreateProperty("activity-button", "Subject"))
            {
                _activityButtonSubjectPermissions = PropertyPermission.ReadAndWrite;
            }
            else if (userDataObject.ACL.CanReadProperty("activity-button", "Subject"))
            {
                _activityButtonSubjectPermissions = PropertyPermission.ReadOnly;
            }

            // Must run before the monitorable check below, which reads the HaveMobileDevices value
            // this call sets.
            LoadDynamicfields();

            // Lets OnClientService_PropertyChanged rebuild the dynamic fields when the client's
            // user attribute set changes.
            ClientService.ClientContext.
                PropertyChanged += OnClientService_PropertyChanged;

            userDataObject.PropertyChanged += OnUserDataObject_PropertyChangedEvent;
            userDataObject.AttributeChanged += OnUserDataObject_AttributeChanged;

            if (p_log.IsVerboseEnabled)
            {
                p_log.Verbose(
                    $"Creating User {Extension} '{Title}'" +
                    $" with uid '{GetUniqueMonitorId()}'");
            }

            // Both device classes are marked available. The mobile class is forced to Unknown when
            // the data object lacks the device-class forwarding feature or when no dynamic field
            // is a mobile field.
            if (userDataObject.IsMonitorable)
            {
                FixedDevices.IsAvailable = true;
                MobileDevices.IsAvailable = true;
                if (!supportsDeviceClassForwarding || !HaveMobileDevices)
                    MobileDevices.State = DeviceClassState.Unknown;
            }

            var userData = ClientService.ClientContext.UserDataService;
            if (userData != null)
            {
                // Subscribed before the fetch below starts, so the download result reaches
                // OnUserDataService_ImageDownloadStatusChanged.
                userData.ImageDownloadStatusChanged += OnUserDataService_ImageDownloadStatusChanged;
                // The fetch is started without waiting. Its outcome arrives only through the
                // ImageDownloadStatusChanged event.
                userData.GetImageForUserDataObjectRefAsync(userDataObject).Forget();//parallel image fetch
            }

            // Seeds the tracked call from the call service before listening for later changes.
            _activeCall = CallService.ActiveCall;
            CallService.ActiveCallChanged += OnClientService_ActiveCallChanged;

        }
        /// <summary>
        /// Builds one Dynamicfield per non-null attribute in the client's user attribute list,
        /// reading values from this user's data object, and sets HaveMobileDevices to whether any
        /// of them is a mobile field. With a null or empty list nothing is added and
        /// HaveMobileDevices keeps its value. It only appends, so a reload must clear the list
        /// first, as OnClientService_PropertyChanged does.
        /// </summary>
        private void LoadDynamicfields()
        {
            var attributes = ClientService.ClientContext.UserAttributes;
            if (attributes != null && attributes.Any())
            {
                bool anyMobileField = false;
                foreach(var attribute in attributes)
                {
                    if (attribute == null) continue;

                    var df = new Dynamicfield(attribute, _userDataObject);
                    anyMobileField |= df.IsMobile;

                    // The lock is taken for each add, so a concurrent Dynamicfields read may see a
                    // partly built list.
                    lock (_dynamicFields)
                    {
                        _dynamicFields.Add(df);
                    }
                }
                HaveMobileDevices = anyMobileField;
            }
        }

        /// <summary>
        /// Gets if the user object associated is owner by the local client context.
        /// </summary>
        public bool IsIdentityUser { get; }
        public IActivityService ActivityService { get; }
        public IActivityButtonService ActivityButtonService { get; }
        public ICallProfileService CallProfileService { get; }
        public ICallService CallService { get; }
        public ICallHistoryService CallHistoryService { get; }
        public IGroupService GroupService { get; }
        public IRouteService RouteService { get; }
        public IVoicemailService VoicemailService { get; }
        public ICallRecordingService CallRecordingService { get; }
        /// <summary>
        /// Turning this off also makes ReloadUserActivities return without loading. For the
        /// client's current user, the activities already loaded are kept.
        /// </summary>
        public bool DetailedActivityStatusEnabled
        {
            get => _detailedActivityStatusEnabled;
            set
            {
                if (_detailedActivityStatusEnabled != value)
                {
                    _detailedActivityStatusEnabled = value;
                    OnPropertyChanged(nameof(DetailedActivityStatusEnabled));

                    if (!value)
                    {
                        //We are not connected with the currently active user. Remove him when we don't want detailed status (conserve memory).
                        if (ObjectId != ClientService.ClientContext.CurrentUser?.ObjectId)
                        {
                            ActivityService.Clear();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A blind transfer needs a dialable target, so it is offered only when the extension is
        /// not blank.
        /// </summary>
        public bool CanBlindTransfer =>
            !string.IsNullOrWhiteSpace(this.Extension);

        public UserPrimaryFunction PrimaryFunction
        {
            get;
        }

        /// <summary>
        /// Computed on every read from the data object's services.
        /// OnUserDataObject_AttributeChanged re-announces it when the voicemail attribute changes.
        /// </summary>
        public bool HasVoicemail => 
            _userDataObject.HasService(ServiceName.Voicemail);

        /// <summary>
        /// Reacts only to UserAttributes. The field list is cleared under the lock, rebuilt from
        /// the new attributes, and Dynamicfields is announced so bindings take a new snapshot.
        /// </summary>
        private void OnClientService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == null || e == null) return;

            switch (e.PropertyName)
            {
                case nameof(ClientService.UserAttributes):
                    lock (_dynamicFields)
                    {
                        _dynamicFields.Clear();
                    }
                    LoadDynamicfields();
                    OnPropertyChanged(nameof(Dynamicfields));
                    break;

                default:
                    //ignored
                    break;
            }
        }

        /// <summary>
        /// Indicates what access the user has to the subject and description fields of activity buttons.
        /// This indicates if the subject/description fields shall be editable or not.
        /// </summary>
        public PropertyPermission ActivityButtonSubjectPersmissions
        {
            // Private setter that notifies only when the value actually differs.
            private set
            {
                if (_activityButtonSubjectPermissions != value)
                {
                    _activityButtonSubjectPermissions = value;
                    OnPropertyChanged(nameof(ActivityButtonSubjectPersmissions));
                }
            }
            get => _activityButtonSubjectPermissions;
        }

        public PropertyPermission ActivitySubjectPermission
        {
            private set
            {
                if (_activitySubjectPermissions != value)
                {
                    _activitySubjectPermissions = value;
                    OnPropertyChanged(nameof(ActivitySubjectPermission));
                }
            }
            get => _activitySubjectPermissions;
        }

        #region Public Properties

        internal UserDataObject DataObject => _userDataObject;

        public override ContentItemType ContentType => ContentItemType.User;

        /// <summary>
        /// A new list is built on each read, so enumerating it is unaffected by later changes and
        /// edits to it do not reach this user.
        /// </summary>
        public IList<ICall> Calls => new List<ICall>(_calls);

        public MTGroupMonitor GroupMonitor
        {
            get => _groupMonitor;
            set
            {
                // Compared by reference, so assigning the same monitor again neither stores nor
                // logs anything.
                if (!ReferenceEquals(_groupMonitor, value))
                {
                    _groupMonitor = value;
                    if (p_log.IsVerboseEnabled)
                    {
                        p_log.Verbose(value != null ?
                            $"[{Extension}] MTGroupMonitor registered as {value.ObjectId}." :
                            $"[{Extension}] MTGroupMonitor set to null.");
                    }
                }
            }
        }

        #endregion

        #region DataObject events
        /// <summary>
        /// Publishes a user information request for the action's target on the client's event
        /// aggregator. Showing the details is left to subscribers of UserInformationEvent.
        /// </summary>
        private void ShowUserInfo(IContentItemAction action)
        {
            if (p_log.IsVerboseEnabled)
            {
                p_log.Verbose($"Requesting show userdetails for LanbeNoUser: '{action.Target}'");
            }

            ClientService.ClientContext.EventAggregator.GetEvent<UserInformationEvent>()
                .Publish(new UserInformationEventArgs(action.Target));
        }
        #endregion


        #region Public Methods
        /// <summary>
        /// Clears this user's presence through the presence monitor and reports the outcome as a
        /// notification. It returns true only when the result tests true. A false result shows its
        /// DetailedText as a warning, and an exception is logged and shown with its message; both
        /// paths return false. ConfigureAwait(true) resumes on the captured context, so the
        /// notification calls run there.
        /// </summary>
        public async Task<bool> OpenPhoneAsync()
        {
            try
            {
                var result = await PresenceMonitor.ClearPresenceAsync().ConfigureAwait(true);
                if (result)
                {
                    ClientService.ClientContext.NotificationService.Info("Successfully opened users phone");
                    return true;
                }
                else
                {
                    ClientService.ClientContext.NotificationService.Warn(
                        $"Unable to open phone for user: {result.DetailedText}");
                }
            }
            catch (Exception ex)
            {
                p_log.Error("Failed to open phone for user", ex);
                ClientService.ClientContext.NotificationService.Warn(
                   $"Unable to open phone for user: {ex.Message}");
            }
                        
            return false;
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Moves the PropertyChanged handler from the previous active call to the new one, so at
        /// most one call is watched through this path. A null new call only detaches the old one,
        /// and a null event argument changes nothing.
        /// </summary>
        private void OnClientService_ActiveCallChanged(object sender, ActiveCallChangedEventArgs e)
        {
            if (e == null)
            {
                return;
            }
            var current = _activeCall;
            if (current != null)
            {
                current.PropertyChanged -= OnCall_PropertyChanged;
            }
            var call = _activeCall = e.ActiveCall;
            if (call != null)
            {
                call.PropertyChanged += OnCall_PropertyChanged;
            }
        }

        private void OnCall_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(ICall.ActiveMemberAddress):
                    break;

                    case nameof(ICall.ActiveMemberName):
                    
                    break;

                default:
                    //ignored
                    break;
            }
        }

        /// <summary>
        /// Accepts the image when a non-empty extension matches or the object id matches, so images
        /// keyed by either one still reach this user. Only the Downloaded status replaces Picture;
        /// any other status is only logged. Events arriving after disposal, or without an image,
        /// are ignored.
        /// </summary>
        private void OnUserDataService_ImageDownloadStatusChanged(object sender, ImageDataEventArgs e)
        {
            if (_disposed || e?.Image == null) return;

            var extension = Extension;

            if ((!string.IsNullOrEmpty(extension) && extension == e.Extension)
                || e.UserObjectId == ObjectId)
            {
                if (p_log.IsVerboseEnabled)
                {
                    p_log.Verbose(
                    $"[{extension}] Image download status for user ({e.UserObjectId}) {e.Extension} " + 
                    $"changed to '{e.DownloadStatus}'.");
                }

                if (e.DownloadStatus == ImageDownloadStatus.Downloaded)
                {
                    Picture = e.Image;
                }
            }
        }

        /// <summary>
        /// A Voicemail attribute change re-announces HasVoicemail, because that value is computed
        /// from the data object and is never stored.
        /// </summary>
        private void OnUserDataObject_AttributeChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_disposed)
                return;

            switch (e.PropertyName)
            {
                case "Voicemail":
                    OnPropertyChanged("HasVoicemail");
                    break;

                default:
                    //ignored
                    break;
            }
        }

        /// <summary>
        /// CommonName and Extension are copied into Title and Extension. A HaveMobile or Mobile
        /// change re-announces HaveMobile, which is computed on read. Other names are ignored.
        /// </summary>
        private void OnUserDataObject_PropertyChangedEvent(object sender, PropertyChangedEventArgs e)
        {
            var userDataObject = _userDataObject;
            if (userDataObject == null)
            {
                return;
            }

            switch (e.PropertyName)
            {
                case "CommonName":
                    Title = userDataObject.CommonName;
                    break;

                case "Extension":
                    Extension = userDataObject.Extension;
                    break;

                case "HaveMobile":
                case "Mobile":
                    OnPropertyChanged("HaveMobile");
                    break;

                default:
                    //IGNORE
                    break;
            }
        }

        /// <summary>
        /// Starts an activity load without waiting, and only when detailed status is enabled and at
        /// least 1000 ms have passed since the last start. For example, a start at tick 5000
        /// rejects calls at 5400 and 5999, while a call at 6000 loads and moves the stamp to 6000.
        /// Rejected calls are dropped, not deferred.
        /// </summary>
        private void ReloadUserActivities()
        {
            if (!_detailedActivityStatusEnabled)
            {
                return;
            }

            var tick = NativeMethods.GetTickCount();

            if (tick - _userDiversionStateUpdateRateLimiter < 1000)
            {
                return;
            }
            else
            {
                _userDiversionStateUpdateRateLimiter = tick;
            }

            ActivityService.LoadActivitiesAsync().Forget();
        }
        /// <summary>
        /// Formats the return date as friendly text and wraps it in the Returning resource string.
        /// If the friendly text is blank, PresenceDescription becomes an empty string.
        /// </summary>
        protected override void OnComposePresenceDescription(DateTime date)
        {
            string text = "";
            var returns = FriendlyTime.FriendlyDateTimeFromDate("", date, false);
            if (!string.IsNullOrWhiteSpace(returns))
            {
                text = string.Format(Resources.Returning, returns);
            }
            PresenceDescription = text;

            if (p_log.IsDebugEnabled)
            {
                p_log.Debug($"[{Extension}] '{Title}' composed PresenceDescription '{text}'.");
            }
        }

        #endregion

        /// <summary>
        /// Cleans the extension with PhoneNumberHelper and requests a blind transfer to it, passing
        /// this user's title and data object text. Nothing happens when the extension is blank
        /// before or after cleanup.
        /// </summary>
        public void BlindTransfer()
        {
            var extension = Extension;
            var dataObjectString = this._userDataObject?.ToString() ?? "";
            if (!string.IsNullOrWhiteSpace(extension))
            {
                extension = PhoneNumberHelper.Cleanup(extension);
                if (!string.IsNullOrWhiteSpace(extension))
                {
                    CallService.BlindCallTransferAsync(
                        "",
                        extension,
                        this.Title,
                        dataObjectString);
                }
            }
        }

        /// <summary>
        /// Double click contacts this user. A Supervisor primary function requests a blind transfer
        /// to the cleaned extension, and any other function places a new call to it. A blank
        /// extension, or one that cleans to blank, does nothing.
        /// </summary>
        public override void OnDoubleClick()
        {
            var extension = Extension;
            if (!string.IsNullOrWhiteSpace(extension))
            {
                var destination = PhoneNumberHelper.Cleanup(extension);
                if (string.IsNullOrWhiteSpace(destination))
                {
                    return;
                }

                if (PrimaryFunction == UserPrimaryFunction.Supervisor)
                {
                    var dataObjectString = this.DataObject?.ToString() ?? "";
                    CallService.BlindCallTransferAsync(
                        "",
                        destination,
                        this.Title,
                        dataObjectString);
                }
                else
                {
                    CallService.MakeCall(destination, this.Title);
                }
            }
        }

        #region Teams Interface

        /// <summary>
        /// True while SetUcwaStatus has a non-null status object attached.
        /// </summary>
        public bool HasTeamsStatus => _teamsStatus != null;

        /// <summary>
        /// Compared without regard to case, so a change only in letter case is neither stored nor
        /// notified. The getter maps null to an empty string.
        /// </summary>
        public string TeamsActivity
        {
            private set
            {
                if (p_log.IsVerboseEnabled)
                {
                    p_log.Verbose($"[{Extension}] TeamsActivity => '{value}'");
                }

                if (!string.Equals(_teamsActivity, value, StringComparison.InvariantCultureIgnoreCase))
                {
                    _teamsActivity = value;
                    OnPropertyChanged(nameof(TeamsActivity));
                }
            }
            get => _teamsActivity ?? "";
            
        }

        /// <summary>
        /// Read by UpdateAggregatedAvailability, where DoNotDisturb can turn the colour red.
        /// </summary>
        public PresenceStatus TeamsAvailability
        {
            private set
            {
                if (p_log.IsVerboseEnabled)
                {
                    p_log.Verbose($"[{Extension}] TeamsAvailability => '{value}'");
                }

                if (_teamsAvailability != value)
                {
                    _teamsAvailability = value;
                    OnPropertyChanged(nameof(TeamsAvailability));
                }
            }
            get => _teamsAvailability;
        }

        /// <summary>
        /// Compared case-sensitively, unlike TeamsActivity, so an edit that changes only letter
        /// case is stored and notified.
        /// </summary>
        public string TeamsNote
        {
            get => _teamsNote;
            set
            {
                if (p_log.IsVerboseEnabled)
                {
                    p_log.Verbose($"[{Extension}] TeamsNote => '{value}'");
                }

                if (!string.Equals(_teamsNote, value, StringComparison.InvariantCulture))
                {
                    _teamsNote = value;
                    OnPropertyChanged(nameof(TeamsNote));
                }
            }
        }

        public string TeamsLocation
        {
            get => _teamsLocation;
            set
            {
                if (p_log.IsVerboseEnabled)
                {
                    p_log.Verbose($"[{Extension}] TeamsLocation => '{value}'");
                }

                if (!string.Equals(_teamsLocation, value, StringComparison.InvariantCulture))
                {
                    _teamsLocation = value;
                    OnPropertyChanged(nameof(TeamsLocation));
                }
            }
        }

        public string FirstName
        {
            get => _firstName;
            private set
            {
                if (_firstName != value)
                {
                    _firstName = value;
                    OnPropertyChanged(nameof(FirstName));
                }
            }
        }

        public string LastName
        {
            get => _lastName;
            private set
            {
                if (_lastName != value)
                {
                    _lastName = value;
                    OnPropertyChanged(nameof(LastName));
                }
            }
        }

        /// <summary>
        /// Falls back to an empty string when the data object or its mail address is missing.
        /// </summary>
        public string Email => _userDataObject?.MailAddress.OrEmpty() ?? "";


        /// <summary>
        /// Computed on each read: true when the data object has a cell phone or external phone
        /// device class.
        /// </summary>
        public bool HaveMobile => _userDataObject.HasDeviceClass(GatewayDeviceClass.CellPhone) ||
            _userDataObject.HasDeviceClass(GatewayDeviceClass.ExternalPhone);

        /// <summary>
        /// Reflects the data object's own HaveMobile flag, which may differ from HaveMobile's
        /// device-class check.
        /// </summary>
        public bool HaveMobilePhonenumberField => _userDataObject.HaveMobile;


        /// <summary>
        /// Returns an array copied under the lock, so callers can enumerate it while the list is
        /// being rebuilt.
        /// </summary>
        public IEnumerable<IDynamicfield> Dynamicfields
        {
            get
            {
                lock (_dynamicFields)
                {
                    return _dynamicFields.ToArray();
                }
            }
        }

        /// <summary>
        /// Compared with invariant-culture rules and notified only on a real change.
        /// </summary>
        public string OrganizationName
        {
            get => _organizationName;
            private set
            {
                if (!string.Equals(value, _organizationName, StringComparison.InvariantCulture))
                {
                    _organizationName = value;
                    OnPropertyChanged(nameof(OrganizationName));
                }
            }
        }
        public string OrganizationalTitle
        {
            get => _organizationalTitle;
            private set
            {
                if (_organizationalTitle != value)
                {
                    _organizationalTitle = value;
                    OnPropertyChanged(nameof(OrganizationalTitle));
                }
            }
        }

        public string OrganizationalUnit
        {
            get => _organizationalUnit;
            private set
            {
                if (_organizationalUnit != value)
                {
                    _organizationalUnit = value;
                    OnPropertyChanged(nameof(OrganizationalUnit));
                }
            }
        }

        public string Location
        {
            get => _location;
            private set
            {
                if (_location != value)
                {
                    _location = value;
                    OnPropertyChanged(nameof(Location));
                }
            }
        }

        public bool AllowCreateActivities
        {
            get => _allowCreateActivities;
            private set
            {
                if (_allowCreateActivities != value)
                {
                    _allowCreateActivities = value;
                    OnPropertyChanged(nameof(AllowCreateActivities));
                }
            }
        }

        public bool AllowReadActivities
        {
            get => _allowReadActivities;
            private set
            {
                if (_allowReadActivities != value)
                {
                    _allowReadActivities = value;
                    OnPropertyChanged(nameof(AllowReadActivities));
                }
            }
        }

        /// <summary>
        /// Set only from within this assembly. It is compared by reference, so reassigning the same
        /// store raises no notification.
        /// </summary>
        public MTelephonyDataStore Statistics
        {
            get
            {
                return _statistics;
            }
            internal set
            {
                if (!ReferenceEquals(_statistics, value))
                {
                    _statistics = value;
                    OnPropertyChanged(nameof(Statistics));
                }
            }
        }

        public bool IsGWUser { get; }

        #endregion

        #region Teams Implementation

        /// <summary>
        /// Copies line and presence monitor state into this user. Without a line monitor, the line
        /// state stays InvalidState and the diversion stays null; with one, its fixed-device call
        /// profile override is also pushed into CallProfileService. The status defaults to Online
        /// and takes the monitor's status only while the monitor is Running, but the description,
        /// code and message are read whenever a monitor exists. Aggregated availability is computed
        /// after PresenceStatus and AggregatedLineState are set because it reads them, and a
        /// throttled activity reload follows.
        /// </summary>
        protected override void OnAvailabilityStatusUpdated()
        {
            var presence = PresenceMonitor;
            var lm = LineMonitor;
            Uri diversion = null;
            SPLineState lineState = SPLineState.InvalidState;
            if (lm != null)
            {
                lineState = lm.AggregateLineState;
                diversion = lm.ForwardUnconditional;

                CallProfileService.SetOverriddenFixedProfile(
                    lm.FixedDeviceCallProfileId, 
                    lm.FixedDeviceCallProfileSource);
            }

            var status = PresenceStatus.Online;
            if (presence != null)
            {
                if (presence.State == MonitorState.Running)
                {
                    status = presence.Status;
                }

                // A missing return time passes DateTime's default value to the description
                // builder.
                OnComposePresenceDescription(presence.ToTime ?? default(DateTime));

                DiversionCode = presence.StatusTitle;
                DiversionMessage = presence.UserTitle;
            }

            // Only a Connected aggregate line state counts as having a call.
            bool haveCall = lineState == SPLineState.Connected;

            AggregatedLineState = lineState;
            HaveCall = haveCall;

            UnconditionalForwardDestination = diversion;
            PresenceStatus = status;

            UpdateAggregatedAvailability();

            ReloadUserActivities();
        }

        /// <summary>
        /// Combines presence, line state, fixed device state and Teams availability into a colour.
        /// Yellow applies when the fixed devices are Online but presence is not, when presence is
        /// DoNotDisturb, or when the line is Connected. Otherwise Red applies when the fixed
        /// devices are Online with presence Online, or when Teams availability is DoNotDisturb.
        /// Everything else is Green. For example, fixed devices Online, presence Online and an idle
        /// line give Red; the same with presence DoNotDisturb gives Yellow.
        /// </summary>
        private void UpdateAggregatedAvailability()
        {

            var lineState = PresenceStatus;
            var lineStates = this.AggregatedLineState;
            // Fixed devices that are missing count as Unknown, which never meets the Online checks
            // below.
            var deviceClass = FixedDevices?.State ?? DeviceClassState.Unknown;
            var teamsStatus = this._teamsAvailability;
            
            bool haveCellProblems = 
                   (deviceClass == DeviceClassState.Online && lineState != PresenceStatus.Online) 
                || lineState == PresenceStatus.DoNotDisturb;
            
            bool haveCellInUse = deviceClass == DeviceClassState.Online && lineState == PresenceStatus.Online;
            bool haveTeamlineCall = lineStates == SPLineState.Connected;
            bool haveChatState = false;
            bool haveTeamsCall = teamsStatus == PresenceStatus.DoNotDisturb;

            Availability = haveCellProblems || haveTeamlineCall || haveChatState
                ? AggregatedAvailability.Yellow
                : (haveCellInUse || haveTeamsCall ? AggregatedAvailability.Red : AggregatedAvailability.Green);
        }

        
        #endregion

        #region Activity form

        /// <summary>
        /// Publishes an ActivityEditorCreateEvent opened to this user, with no template, on the
        /// client's event aggregator. Opening the editor is left to subscribers.
        /// </summary>
        private void CreateActivity(IContentItemAction action)
        {
            if (p_log.IsVerboseEnabled)
            {
                p_log.Verbose($"Requesting show userdetails for LanbeNoUser: '{action.Target}'");
            }
            var createActivityEventArgs = 
                new ActivityEditorCreateEventArgs(openedToUser: this, openedFromTemplate:null);
            ClientService.ClientContext.EventAggregator.GetEvent<ActivityEditorCreateEvent>()
                .Publish(createActivityEventArgs);
        }

        
        #endregion

        #region User status
        /// <summary>
        /// Swaps the Teams status source. It unsubscribes from the previous object, stores the new
        /// one, copies its availability, activity, note and location into the Teams properties, and
        /// then subscribes. A null argument resets them to Unknown and empty strings.
        /// HasTeamsStatus is announced on every call, and Dispose calls this with null to detach.
        /// </summary>
        protected override void SetUcwaStatus(MUcwaStatus ucwaStatusObject)
        {
            if (p_log.IsVerboseEnabled)
            {
                p_log.Verbose($"[{Extension}] SetUcwaStatus() {ucwaStatusObject}");
            }

            var current = this._teamsStatus;
            if (current != null)
            {
                current.PropertyChanged -= UcwaStatus_PropertyChanged;
                
            }

            _teamsStatus = ucwaStatusObject;

            if (ucwaStatusObject != null)
            {
                this.TeamsAvailability = ucwaStatusObject.Availability;
                this.TeamsActivity = ucwaStatusObject.Activity;
                this.TeamsNote = ucwaStatusObject.Note;
                this.TeamsLocation = ucwaStatusObject.Location;
                ucwaStatusObject.PropertyChanged += UcwaStatus_PropertyChanged;
            }
            else
            {
                this.TeamsAvailability = PresenceStatus.Unknown;
                this.TeamsActivity = "";
                this.TeamsNote = "";
                this.TeamsLocation = "";
            }

            OnPropertyChanged(nameof(HasTeamsStatus));
        }

        /// <summary>
        /// Copies only the field that changed from the currently attached status object, mapping
        /// null strings to empty, then calls UpdateAvailabilityStatus. Events that arrive after the
        /// status has been cleared are ignored.
        /// </summary>
        private void UcwaStatus_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == null || e == null) return;

            var ucwaStatus = _teamsStatus;
            if (ucwaStatus == null) return;

            switch (e.PropertyName)
            {
                case nameof(MUcwaStatus.Availability):
                    TeamsAvailability = ucwaStatus.Availability;
                    break;
                case nameof(MUcwaStatus.Activity):
                    TeamsActivity = ucwaStatus.Activity ?? "";
                    break;
                case nameof(MUcwaStatus.Note):
                    TeamsNote = ucwaStatus.Note ?? "";
                    break;
                case nameof(MUcwaStatus.Location):
                    TeamsLocation = ucwaStatus.Location ?? "";
                    break;
                default:
                    break;
            }
            UpdateAvailabilityStatus();
        }

        #endregion
        #region IEqualityComparer
        /// <summary>
        /// Two users are equal when they are the same reference or share a non-empty ObjectId
        /// compared with invariant-culture rules. Users with empty ids equal only themselves, and
        /// null equals only null.
        /// </summary>
        public bool Equals(IUser x, IUser y)
        {
            if (ReferenceEquals(x, y)) return true;

            if (x != null && y != null)
            {
                var xObjectId = x.ObjectId;
                if (!string.IsNullOrEmpty(xObjectId) && 
                    string.Equals(xObjectId, y.ObjectId, StringComparison.InvariantCulture))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Computes 13 * 7 plus the id's invariant-culture hash, matching the comparison in Equals.
        /// obj must not be null, because its ObjectId is read directly.
        /// </summary>
        public int GetHashCode(IUser obj)
        {
            unchecked
            {
                int hash = 13;
                // The hash uses ObjectId, as Equals does. A user without an id matches only
                // itself, so its own hash code is used instead.
                var objectId = obj.ObjectId;
                hash = hash * 7 + (string.IsNullOrEmpty(objectId)
                    ? obj.GetHashCode()
                    : StringComparer.InvariantCulture.GetHashCode(objectId));
                return hash;
            };
        }
        #endregion

        /// <summary>
        /// Runs its cleanup at most once. The managed branch unhooks the client context, image,
        /// active call, Teams status and data object handlers, clears the dynamic fields and the
        /// detailed-status flag, and disposes the nine services before the base class disposes.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_disposed) return;

            if (disposing)
            {
                ClientService.ClientContext.PropertyChanged -= OnClientService_PropertyChanged;
                _picture = null;
                _detailedActivityStatusEnabled = false;

                // The image and active-call handlers are detached only when a client context is
                // available.
                var client = ClientService.ClientContext;
                if (client != null)
                {
                    var users = client.UserDataService;
                    if (users != null)
                    {
                        users.ImageDownloadStatusChanged -= OnUserDataService_ImageDownloadStatusChanged;
                    }
                    CallService.ActiveCallChanged -= OnClientService_ActiveCallChanged;
                    var call = _activeCall;
                    _activeCall = null;

                    if (call != null)
                    {
                        call.PropertyChanged -= OnCall_PropertyChanged;
                    }
                }

                // Null detaches from the Teams status object and resets the Teams properties,
                // raising their change notifications.
                SetUcwaStatus(null);

                // Cleared under the same lock that the rebuild and snapshot paths use.
                lock (_dynamicFields)
                {
                    _dynamicFields.Clear();
                }

                var userDataObject = _userDataObject;
                if (userDataObject != null)
                {
                    userDataObject.PropertyChanged -= OnUserDataObject_PropertyChangedEvent;
                    userDataObject.AttributeChanged -= OnUserDataObject_AttributeChanged;
                }

                /* Shutdown services */
                ActivityService.Dispose();
                ActivityButtonService.Dispose();
                CallService.Dispose();
                CallProfileService.Dispose();
                CallHistoryService.Dispose();
                GroupService.Dispose();
                RouteService.Dispose();
                VoicemailService.Dispose();
                CallRecordingService.Dispose();                
            }
            
            _disposed = disposing;

            base.Dispose(disposing);
        }
    }
}
