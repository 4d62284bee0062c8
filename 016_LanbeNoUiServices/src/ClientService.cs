/*
 * Acts as the client's central hub: the constructor publishes the instance through the static
 * ClientContext, then builds each service through Create, which logs and yields null for any that
 * throw, so every service property may be null. The server context, current user, line state and
 * online state are kept in backing fields, and most of their setters raise PropertyChanged and a
 * matching typed event only when the value actually changes. A lock-guarded list caches user
 * objects loaded by id or address, and the server is asked through the current context only when
 * no cached user matches. Headset events are wired once in the constructor and attached to each
 * new current user's call service. Dispose logs off, releases the users and disposes the services
 * in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Prism.Events;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Contacts;
using LanbeNo.Ui.Infrastructure.Events;
using Welnolin;
using Welnolin.Web;
using Welnolin.LanbeNo;
using Welnolin.LanbeNo.Core;
using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.DataObjects.Classes;
using Welnolin.LanbeNo.Softphone;
using MediaDeviceKind = LanbeNo.Ui.Infrastructure.MediaDeviceKind;

namespace LanbeNo.Ui.Services
{
    /// <summary>
    /// The client's facade: owns the server context, the logon sequence, the user objects and the
    /// services the UI reaches through it. The one instance is reachable as ClientContext.
    /// </summary>
    public sealed partial class ClientService : IClientService
    {
        /// <summary>
        /// Log channel named "ClientService" under the platform's LanbeNo log writer.
        /// </summary>
        private readonly LogWriter _log;
        /// <summary>
        /// Cache of loaded user objects; every read and write locks on the list itself, so callers
        /// get copies or single lookups, never the live list.
        /// </summary>
        private readonly List<IUser> _users = new List<IUser>();
        /// <summary>
        /// Fires OnDateTimer every minute from the constructor on; Dispose stops it.
        /// </summary>
        private readonly Timer _dateTimer;
        /// <summary>
        /// Never null: the UserAttributes setter replaces null with an empty array.
        /// </summary>
        private IReadOnlyList<AttributeDataObject> _userAttributes = Array.Empty<AttributeDataObject>();
        private WPContext _context;
        private IUser _currentUser;
        private SPLineState _lineState = SPLineState.InvalidState;
        private OnlineState _onlineState = OnlineState.Offline;
        /// <summary>
        /// Last date seen by OnDateTimer; a change from this value is what raises
        /// DateChangedProperty.
        /// </summary>
        private DateTime _today = DateTime.Today;
        /// <summary>
        /// Makes Dispose run its body only once, so Shutdown followed by a using block's Dispose
        /// does no second log off.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Cleared in Dispose only while it still points at the disposing instance, so disposing an
        /// older instance never clears a newer one.
        /// </summary>
        public static ClientService ClientContext { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<OnlineStateEventArgs> OnlineStateChanged;
        public event EventHandler<UserInstanceChangedEventArgs> CurrentUserInstanceChanged;
        public event EventHandler<EventArgs> UsersLoaded;
        public event EventHandler<LineStateEventArgs> LineStateChanged;
        public event EventHandler<ServiceStateChangedEventArgs> ServiceStateChanged;

        /// <summary>
        /// eventAggregator and monitorService are required and throw ArgumentNullException when
        /// null; contactsProvider may be null, in which case ContactService is never built and
        /// stays null.
        /// </summary>
        public ClientService(IEventAggregator eventAggregator, IMonitorService monitorService, IContactsProvider contactsProvider)
        {
            _log = Platform.Current.GetLogWriter(LanbeNoPlatformSettings.Logs.LanbeNo)["ClientService"];
            EventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));
            MonitorService = monitorService ?? throw new ArgumentNullException(nameof(monitorService));
            OutlookContactsProvider = contactsProvider;
            // The services below reach this instance through ClientContext while they are built.
            ClientContext = this;

            WebReader = Platform.Current.CreateWebReader();
            Configuration = new ClientServiceConfiguration();
            // Read once at construction from the Audio section, default true; later changes to the
            // setting are not seen by this instance.
            SoftphoneEnabled = LanbeNoSettings.GetSetting("Audio", "SoftphoneEnabled", true);
            NotificationService = Create<INotificationService>(() => new NotificationService());
            // Services are built in dependency order: HealthService gets the NotificationService
            // built just above, and SoundManager gets MediaDeviceManager; if the earlier one
            // failed, null is passed on.
            HealthService = Create<IHealthService>(() => new HealthService(NotificationService));
            UserDataService = Create<IUserDataService>(() => new UserDataService());
            NameResolutionService = Create<INameResolutionService>(() => new NameResolutionService());
            if (contactsProvider != null)
                ContactService = Create<IContactService>(() => new ContactService<IClientService>());
            MediaDeviceManager = Create<IMediaDeviceManager>(() => new MediaDeviceManager(this));
            SoundManager = Create<ISoundManager>(() => new SoundManager(MediaDeviceManager));
            UpdateService = Create<IUpdateService>(() => new UpdateService());
            HeadsetService = Create<IHeadsetService>(() => new HeadsetService());
            MediaplayerService = Create<IRemoteMediaPlayerService>(() => new RemoteMediaPlayerService());
            ExternalWebSearchService = Create<IExternalWebSearchService>(() => new ExternalWebSearchService());
            WhitelabelService = Create<IWhitelabelService>(() => new WhitelabelService<IClientService>());
            BuddyService = Create<IBuddyService>(() => new BuddyService<IClientService>());
            PlannedCallsService = Create<IPlannedCallsService>(() => new PlannedCallService<IClientService>());
            HotkeyService = Create<IHotkeyService>(() => new HotkeyService<IUser>());
            ContentService = Create<IContentService>(() => new ContentService(this));

            // The monitors start only when MediaDeviceManager is the concrete class; a failure is
            // logged and construction goes on without device change tracking.
            try
            {
                (MediaDeviceManager as MediaDeviceManager)?.StartMediaMonitors();
            }
            catch (Exception ex)
            {
                _log.Error("Unable to start the media device monitors", ex);
            }
            // Runs after every service is built, since it reads HeadsetService, MediaDeviceManager
            // and subscribes to CurrentUserInstanceChanged.
            StartHeadsets();

            // Services that follow the day (activities, call history) listen for
            // DateChangedProperty; the date is checked once a minute.
            _dateTimer = new Timer(OnDateTimer, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        }

        /// <summary>
        /// Builds one service; a service that cannot be built (its platform parts missing) is
        /// logged and left out, so the others still work. T is the service's interface, so only
        /// the factory names the class.
        /// </summary>
        private T Create<T>(Func<T> create) where T : class
        {
            try
            {
                // Any exception, including one from a constructor missing its platform parts, is
                // caught here rather than escaping the ClientService constructor.
                return create();
            }
            catch (Exception ex)
            {
                // The interface name goes into the log, for example "Unable to create
                // IHealthService".
                _log.Error($"Unable to create {typeof(T).Name}", ex);
                // Null is what callers get, so every service property must be null-checked before
                // use.
                return null;
            }
        }

        #region Properties

        public IEventAggregator EventAggregator { get; }
        public IMonitorService MonitorService { get; }
        public IContactsProvider OutlookContactsProvider { get; }
        public WebReader WebReader { get; }
        public IUserDataService UserDataService { get; }
        public IContactService ContactService { get; }
        public IHealthService HealthService { get; }
        public INameResolutionService NameResolutionService { get; }
        public IMediaDeviceManager MediaDeviceManager { get; }
        public IUpdateService UpdateService { get; }
        public INotificationService NotificationService { get; }
        public ISoundManager SoundManager { get; }
        public IPlannedCallsService PlannedCallsService { get; }
        public IBuddyService BuddyService { get; }
        public IHotkeyService HotkeyService { get; }
        public IHeadsetService HeadsetService { get; }
        public IExternalWebSearchService ExternalWebSearchService { get; }
        public IRemoteMediaPlayerService MediaplayerService { get; }
        public IWhitelabelService WhitelabelService { get; }
        public IContentService ContentService { get; }
        public ClientServiceConfiguration Configuration { get; }
        public bool SoftphoneEnabled { get; }

        /// <summary>
        /// GetEntryAssembly returns null when the process was not started from a managed entry
        /// point, so this assembly's version is used instead.
        /// </summary>
        public Version ApplicationVersion => (Assembly.GetEntryAssembly() ?? typeof(ClientService).Assembly).GetName().Version;

        /// <summary>
        /// Empty string, not null, when logged off or when the session has no current mode.
        /// </summary>
        public string SessionModeName => _context?.Session.Current?.SessionModeName ?? "";

        /// <summary>
        /// The server context of the current logon; null while logged off.
        /// </summary>
        public WPContext Context
        {
            get => _context;
            private set
            {
                // Setting the same context again raises nothing.
                if (_context == value) return;
                _context = value;
                OnPropertyChanged();
            }
        }

        public IUser CurrentUser
        {
            get => _currentUser;
            private set
            {
                // The previous user is captured before the field changes so the event can carry
                // both the new and the old instance.
                var old = _currentUser;
                if (old == value) return;
                _currentUser = value;
                OnPropertyChanged();
                // Raised after PropertyChanged; StartHeadsets relies on this event's NewInstance
                // to attach its call handlers.
                CurrentUserInstanceChanged?.Invoke(this, new UserInstanceChangedEventArgs(value, old));
            }
        }

        public IReadOnlyList<AttributeDataObject> UserAttributes
        {
            get => _userAttributes;
            private set
            {
                // Unlike the other setters this one raises PropertyChanged on every assignment,
                // even of an equal list.
                _userAttributes = value ?? Array.Empty<AttributeDataObject>();
                OnPropertyChanged();
            }
        }

        public SPLineState LineState
        {
            get => _lineState;
            set
            {
                if (_lineState == value) return;
                _lineState = value;
                OnPropertyChanged();
                // LineStateChanged follows PropertyChanged and fires only for a real change, so
                // listeners never see the same state twice in a row.
                LineStateChanged?.Invoke(this, new LineStateEventArgs(value));
            }
        }

        public OnlineState OnlineState
        {
            get => _onlineState;
            set
            {
                if (_onlineState == value) return;
                _onlineState = value;
                OnPropertyChanged();
                // Same pattern as LineState: nothing is raised when the state is set to its
                // current value.
                OnlineStateChanged?.Invoke(this, new OnlineStateEventArgs(value));
            }
        }

        /// <summary>
        /// The current date, raised as a property change when the day turns.
        /// </summary>
        public DateTime DateChangedProperty => _today;

        /// <summary>
        /// Both conditions are needed: a LoggedOn state with no context, or a context during
        /// another state, counts as logged off.
        /// </summary>
        public bool IsLoggedIn => LogonState == LogonState.LoggedOn && _context != null;

        public bool IsSessionEnding { get; private set; }

        public bool IsServerShutdownPending { get; private set; }

        public bool IsClientPendingRestart { get; set; }

        /// <summary>
        /// Set by Shutdown; services skip work that would outlive the program.
        /// </summary>
        public bool IsClientPendingShutdown { get; private set; }

        /// <summary>
        /// True only when logged on and the server offers CoreModule at version 7; the == true
        /// turns the null of no context into false.
        /// </summary>
        public bool SupportsSchedules => _context?.ServerSupportsModule(CoreModule.NAME, 7) == true;

        #endregion

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters call this without
        /// arguments.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Services call this when they start or stop, so listeners can follow their state.
        /// </summary>
        public void SetServiceStateChanged(ILanbeNoService service)
        {
            // A null service is ignored; the verbose message is only formatted when verbose
            // logging is on.
            if (service == null) return;
            if (_log.IsVerboseEnabled) _log.Verbose($"SetServiceStateChanged({service.GetType().Name}, started: {service.IsStarted})");
            ServiceStateChanged?.Invoke(this, new ServiceStateChangedEventArgs(service));
        }

        /// <summary>
        /// Runs on a thread-pool thread, so the DateChangedProperty change is raised off the UI
        /// thread. If a tick at 23:59:30 sees the same day and the next tick at 00:00:30 sees the
        /// new one, the change is raised once, up to a minute after midnight.
        /// </summary>
        private void OnDateTimer(object state)
        {
            var today = DateTime.Today;
            if (today == _today) return;
            _today = today;
            OnPropertyChanged(nameof(DateChangedProperty));
        }

        #region Users

        /// <summary>
        /// The copy is taken under the lock so the caller can enumerate it while users are added or
        /// cleared.
        /// </summary>
        public IList<IUser> SafeCopyUserList()
        {
            lock (_users)
                return new List<IUser>(_users);
        }

        /// <summary>
        /// The predicate runs while the lock is held, so it must not call back into the user list.
        /// </summary>
        private IUser FindUser(Func<IUser, bool> predicate)
        {
            lock (_users)
                return _users.FirstOrDefault(predicate);
        }

        /// <summary>
        /// Returns the known user with this id, or loads the user object from the server and keeps it.
        /// </summary>
        public async Task<IUser> GetUserWithObjectId(string objectId)
        {
            // A null or empty id returns null without a lookup.
            if (string.IsNullOrEmpty(objectId)) return null;
            var user = FindUser(u => u.ObjectId == objectId);
            // The context is read once so a log off between the check and the query cannot null it
            // mid-call.
            var context = _context;
            // A cached user is returned even while logged off; an uncached one yields null when
            // there is no context.
            if (user != null || context == null) return user;

            var query = await context.Core.QueryDataObjectAsync(context.Core.CreateDataObjectReference(UserDataObject.NAME, objectId)).SuppressContextFlow();
            // The query result converts to true on success; a failed query, an empty value or an
            // object that is not a user all give null and log the result.
            var dataObject = query ? query.Value?.AsUser() : null;
            if (dataObject == null)
            {
                _log.Warn($"GetUserWithObjectId({objectId}): {query.Result}");
                return null;
            }
            // Loaded users are not identity users, so AddUser may discard this one and return an
            // instance cached meanwhile; callers get whichever is kept.
            return AddUser(CreateUser(dataObject, false));
        }

        /// <summary>
        /// Finds the user owning an address (extension or phone number), searching the directory
        /// when no known user has it.
        /// </summary>
        public async Task<IUser> GetUserWithAddressAsync(string address)
        {
            // The scheme is dropped first, so "sip:201" and "201" both search for "201".
            var number = StripScheme(address);
            if (string.IsNullOrEmpty(number)) return null;
            // Only cached users' extensions are compared here; the directory search below matches
            // the number exactly as a phone number.
            var user = FindUser(u => u.Extension == number);
            if (user != null) return user;

            var reference = await FindUserReferenceAsync(number).SuppressContextFlow();
            // The found reference goes through GetUserWithObjectId, which checks the cache again
            // and loads and keeps the user if needed.
            return reference == null ? null : await GetUserWithObjectId(reference.ObjectId).SuppressContextFlow();
        }

        /// <summary>
        /// The user object reference for an extension, used as a forward destination; null when
        /// no user has the extension.
        /// </summary>
        public DataObjectReference UserObjectWithExtension(string extension)
        {
            // An empty or whitespace extension gives null without searching.
            var number = StripScheme(extension);
            if (string.IsNullOrEmpty(number)) return null;
            // Only the concrete User class exposes its data object reference; other IUser
            // implementations fall through to the server search.
            if (FindUser(u => u.Extension == number) is User user)
                return user.DataObject;
            // Blocks the calling thread until the directory search ends.
            return AsyncHelper.RunSync(() => FindUserReferenceAsync(number));
        }

        private async Task<DataObjectReference> FindUserReferenceAsync(string number)
        {
            // Returns null when logged off, which callers treat as "no user".
            var context = _context;
            if (context == null) return null;
            // Asks for at most one user object whose phone number matches exactly; the first hit's
            // reference is returned, or null on failure or no match.
            var search = await context.Core.SearchAsync(new SearchArgs
            {
                PhoneNumber = number,
                ExactPhoneNumberMatch = true,
                Classes = new[] { UserDataObject.NAME },
                MaxRows = 1
            }).SuppressContextFlow();
            return search ? search.Value.FirstOrDefault()?.DataObjectReference : null;
        }

        private static string StripScheme(string address)
        {
            // Null, empty or whitespace input gives null.
            if (string.IsNullOrWhiteSpace(address)) return null;
            // Everything up to and including the first colon is dropped after trimming: " sip:200
            // " becomes "sip:200" and then "200"; input with no colon is kept as trimmed.
            address = address.Trim();
            var colon = address.IndexOf(':');
            return colon >= 0 ? address.Substring(colon + 1) : address;
        }

        private static IUser CreateUser(UserDataObject dataObject, bool isIdentityUser)
        {
            // Users made here start with no primary function.
            return new User(dataObject, UserPrimaryFunction.None, isIdentityUser);
        }

        private IUser AddUser(IUser user)
        {
            lock (_users)
            {
                // Two loads of the same id may race; the first one kept wins.
                var existing = _users.FirstOrDefault(u => u.ObjectId == user.ObjectId);
                if (existing != null)
                {
                    // A duplicate that is not an identity user is disposed and the cached one
                    // returned. An identity user instead replaces the cached entry, which is
                    // disposed, so the caller must always use the returned instance.
                    if (!user.IsIdentityUser)
                    {
                        user.Dispose();
                        return existing;
                    }
                    _users.Remove(existing);
                    existing.Dispose();
                }
                _users.Add(user);
            }
            return user;
        }

        /// <summary>
        /// The list is copied and emptied under the lock, and the users are stopped and disposed
        /// outside it, so their teardown never runs while the lock is held.
        /// </summary>
        private void ClearUsers()
        {
            List<IUser> users;
            lock (_users)
            {
                users = new List<IUser>(_users);
                _users.Clear();
            }
            foreach (var user in users)
            {
                // Each user is released in its own try, so one failure is logged and the rest are
                // still released.
                try
                {
                    user.StopMonitoring();
                    user.Dispose();
                }
                catch (Exception ex)
                {
                    _log.Warn($"Failed to release user {user.ObjectId}", ex);
                }
            }
        }

        private static IEnumerable<ILanbeNoService> UserServices(IUser user)
        {
            // OfType drops services that are null or do not implement ILanbeNoService.
            return new object[]
            {
                user.ActivityService, user.ActivityButtonService, user.CallProfileService, user.CallService,
                user.CallHistoryService, user.GroupService, user.RouteService, user.VoicemailService, user.CallRecordingService
            }.OfType<ILanbeNoService>();
        }

        private IEnumerable<ILanbeNoService> ClientServices()
        {
            // Same filtering as UserServices, over the client-wide services.
            return new object[] { BuddyService, PlannedCallsService, WhitelabelService }.OfType<ILanbeNoService>();
        }

        #endregion

        #region Presence

        /// <summary>
        /// Clears the current user's presence on the server; false when there is none to clear or
        /// the server refuses.
        /// </summary>
        public bool ClearPresence()
        {
            // Only users derived from MonitoredUserBase have a presence monitor; any other current
            // user, or none, gives false.
            var presence = (CurrentUser as MonitoredUserBase)?.PresenceMonitor;
            if (presence == null)
            {
                _log.Warn("ClearPresence(): no presence monitor for the current user");
                return false;
            }
            // Blocks until the server answers; the result converts to the returned bool and is
            // logged when it failed.
            var result = AsyncHelper.RunSync(() => presence.ClearPresenceAsync());
            if (!result) _log.Warn("ClearPresence(): " + result);
            return result;
        }

        #endregion

        #region Audio devices

        public bool SetAudioDevice(MediaDeviceKind deviceKind, string deviceId, bool isSpeakerPhoneDevice)
        {
            // Works through the concrete manager, whose speakerphone and preferred-device methods
            // are not on the interface.
            var manager = (MediaDeviceManager)MediaDeviceManager;
            if (isSpeakerPhoneDevice)
            {
                // A speakerphone device needs an id; once given, true is returned without checking
                // that it loaded.
                if (string.IsNullOrWhiteSpace(deviceId)) return false;
                manager.LoadSpeakerPhoneDevice(deviceId, deviceKind);
                return true;
            }
            // The preference is stored, then the manager's selection is read back: true only when
            // it picked a real device rather than its null device.
            manager.SetPreferredDeviceId(deviceId, deviceKind);
            var selected = manager.GetSelectedDeviceForKind(deviceKind);
            return selected != null && !manager.IsNullMediaDevice(selected);
        }

        public string GetMediaDisplayNameFromId(string deviceId)
        {
            // Ids are matched ignoring case; an empty or unknown id gives an empty name.
            if (string.IsNullOrEmpty(deviceId)) return "";
            var device = ((MediaDeviceManager)MediaDeviceManager).KnownDevices?
                .FirstOrDefault(d => string.Equals(d.DeviceId, deviceId, StringComparison.InvariantCultureIgnoreCase));
            return device?.DisplayName ?? "";
        }

        /// <summary>
        /// Maps device id to display name; the "DEFAULT" entry comes first when requested.
        /// </summary>
        public IDictionary<string, string> GetMediaDevices(MediaDeviceKind deviceKind, string includeDeviceWithId, bool includeSystemDefaultDevice = true)
        {
            var result = new Dictionary<string, string>();
            if (includeSystemDefaultDevice)
                result["DEFAULT"] = "Default";

            // The ringer plays on a playback device.
            var kind = deviceKind == MediaDeviceKind.AudioRinger
                ? Welnolin.Media.MediaDeviceKind.AudioPlayback
                : Services.MediaDeviceManager.LanbeNoDeviceKindToWelnolinDeviceKind(deviceKind);
            var devices = ((MediaDeviceManager)MediaDeviceManager).KnownDevices ?? Array.Empty<Welnolin.Media.MediaDevice>();
            // Only devices of the mapped kind are considered. An unplugged headset that is not
            // Active still appears when its id equals includeDeviceWithId, so a saved choice stays
            // visible in the list.
            foreach (var device in devices.Where(d => d.Kind == kind))
            {
                // Devices that went away are listed only when they are the chosen one.
                if (device.State == Welnolin.Media.MediaDeviceState.Active ||
                    string.Equals(device.DeviceId, includeDeviceWithId, StringComparison.InvariantCultureIgnoreCase))
                    result[device.DeviceId] = device.DisplayName;
            }
            return result;
        }

        /// <summary>
        /// The sound files in the Media folder beside the program, by path.
        /// </summary>
        public IDictionary<string, string> GetRingTones()
        {
            // The Media folder sits beside the entry assembly, or this assembly when there is
            // none.
            var folder = Path.Combine(Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? typeof(ClientService).Assembly).Location), "Media");
            var result = new Dictionary<string, string>();
            // A missing folder gives an empty result. Files are sorted by path; each key is the
            // full path and each value the bare name, so ...\Media\Ring1.wav is shown as "Ring1".
            if (Directory.Exists(folder))
                foreach (var file in Directory.GetFiles(folder, "*.wav").OrderBy(f => f))
                    result[file] = Path.GetFileNameWithoutExtension(file);
            return result;
        }

        #endregion

        #region Headsets

        /// <summary>
        /// Joins the headset plug-ins to the program, then loads them (unless the Headset /
        /// ServiceActivated setting is off): the current user's calls, their ringing and the
        /// microphone's mute go to the headsets, and the headsets' buttons act on the calls.
        /// </summary>
        private void StartHeadsets()
        {
            // With no headset service nothing is wired and headsets stay inert.
            var headsets = HeadsetService;
            if (headsets == null) return;
            headsets.HeadsetEvent += OnHeadsetEvent;
            if (MediaDeviceManager != null)
                MediaDeviceManager.MicrophoneStateChanged += (s, e) =>
                {
                    // ActiveCall is set once the local party is connected; until then the active
                    // party's call is muted, as a headset's button acts on it.
                    var callService = CurrentUser?.CallService;
                    // When there is neither an active call nor an active party, a null call id is
                    // passed.
                    headsets.MuteCall((callService?.ActiveCall ?? callService?.GetActiveParty()?.Call)?.CallId, e.IsMuted);
                };
            // Runs on every change of current user and attaches to the new user's call service; a
            // change to no user or a user without a call service does nothing.
            CurrentUserInstanceChanged += (s, e) =>
            {
                var calls = e.NewInstance?.CallService;
                if (calls == null) return;
                calls.NewCall += (c, n) =>
                {
                    var call = n.NewCall;
                    // The caller id is the call's first remote party: the headsets learn of the
                    // call once it is there.
                    var announced = false;
                    void Announce()
                    {
                        // The flag makes each call announced at most once, however often its
                        // members change.
                        if (announced || !call.GetRemoteMembers().Any()) return;
                        announced = true;
                        // The call's direction picks IncomingCall or OutgoingCall; the address and
                        // name are those of its active member.
                        if (call.IsInbound) headsets.IncomingCall(call.CallId, call.ActiveMemberAddress, call.ActiveMemberName);
                        else headsets.OutgoingCall(call.CallId, call.ActiveMemberAddress, call.ActiveMemberName);
                    }
                    call.MemberCollectionChanged += (m, a) => Announce();
                    Announce();
                    // A party that leaves hold is resumed. Every party of the call connects, so
                    // only the first one to do so answers it.
                    var answered = false;
                    call.CallStateChanged += (p, a) =>
                    {
                        // Held is reported on every move to held; leaving held for connected is a
                        // resume, never an answer.
                        if (a.NewCallState == SPCallState.Held) headsets.CallHeld(call.CallId);
                        else if (a.NewCallState == SPCallState.Connected && a.OldCallState == SPCallState.Held) headsets.CallResumed(call.CallId);
                        else if (a.NewCallState == SPCallState.Connected && !answered)
                        {
                            answered = true;
                            headsets.CallAnswered(call.CallId);
                        }
                    };
                };
                calls.CallEnded += (c, n) =>
                {
                    // The microphone is unmuted after the last call ends and the active call is
                    // cleared: the headsets are unmuted for the ending call.
                    if (MediaDeviceManager?.MicrophoneMuted == true && !calls.Calls.Any()) headsets.MuteCall(n.CallId, false);
                    headsets.CallTerminated(n.CallId);
                };
                // The call service rings while a call party is alerting; the headset rings while an
                // inbound call's local party is (an outbound call's ringback is not its ring).
                calls.PropertyChanged += (c, n) =>
                {
                    if (n.PropertyName != nameof(ICallService.HasRingingCallPartyMembers)) return;
                    // Checked on every change of HasRingingCallPartyMembers: any inbound call with
                    // a ringing local party starts the headset ring, otherwise it stops.
                    if (calls.Calls.Any(call => call.IsInbound && call.LocalMember?.IsRinging == true)) headsets.StartSoundPlayback();
                    else headsets.StopSoundPlayback();
                };
            };
            // Activate runs after every handler is attached, so anything the headsets raise from
            // then on reaches OnHeadsetEvent.
            headsets.Activate();
        }

        /// <summary>
        /// A headset's button acts on the call it names, else on the active party's call. Jabra's
        /// hook button sends AnswerButton both off and on hook, so on a connected call it hangs up.
        /// The server's hold request toggles (the call window's hold and resume both send it), so
        /// hold and resume are the same request.
        /// </summary>
        private void OnHeadsetEvent(object sender, HeadsetActionEventArgs e)
        {
            var calls = CurrentUser?.CallService;
            // The call id is null when the event names none and there is no active party.
            var callId = e.HaveCallId ? e.CallId : calls?.GetActiveParty()?.Call?.CallId;
            switch (e.Action)
            {
                // The answer button answers when the call is unknown or its local party is not
                // connected. A ringing call gives false, which is != true, so it is answered; a
                // connected call gives true and drops to the hang-up case.
                case HeadsetAction.AnswerButton when calls?.GetCallWithId(callId)?.LocalMember?.IsConnected != true:
                    calls?.AnswerCall(callId);
                    break;
                case HeadsetAction.AnswerButton:
                case HeadsetAction.HangupButton:
                    calls?.HangupCall(callId);
                    break;
                case HeadsetAction.MuteActivated:
                case HeadsetAction.MuteDeactivated:
                    // The headset's mute state is applied to the microphone; the other actions are
                    // ignored when there is no user or call service.
                    MediaDeviceManager?.MuteMicrophone(e.Action == HeadsetAction.MuteActivated);
                    break;
                case HeadsetAction.ParkButton:
                case HeadsetAction.UnparkButton:
                    calls?.ParkCall(callId);
                    break;
            }
        }

        #endregion

        #region Schedules and overview

        public async Task<WorkSchedule> GetSchedulesAsync()
        {
            // Throws when logged off, unlike SaveSchedulesAsync, which returns a message.
            var context = _context ?? throw new InvalidOperationException("Not logged on");
            var result = await context.Core.GetWorkScheduleAsync().SuppressContextFlow();
            // A failed request is logged and gives null rather than throwing.
            if (!result)
            {
                _log.Warn("GetSchedulesAsync(): " + result.Result);
                return null;
            }
            return result.Value;
        }

        /// <summary>
        /// Returns null on success, else the server's reason.
        /// </summary>
        public async Task<string> SaveSchedulesAsync(WorkSchedule workschedule)
        {
            var context = _context;
            if (context == null) return "Not logged on";
            var result = await context.Core.PostWorkScheduleAsync(workschedule).SuppressContextFlow();
            // Null means saved; otherwise the server's detailed text, or the result code's name
            // when there is none.
            return result ? null : (result.DetailedText ?? result.Code.ToString());
        }

        public Task<DateTime> GetOverviewLastClosedWhenUtc()
        {
            // Stored as UTC ticks; the default 0 gives the earliest DateTime, so everything counts
            // as newer than the last close.
            var ticks = LanbeNoSettings.GetSetting("Overview", "LastClosedWhenUtc", 0L);
            return Task.FromResult(new DateTime(ticks, DateTimeKind.Utc));
        }

        public Task UpdateOverviewLastClosedWhenUtcAsync()
        {
            // Saved as ticks of the current UTC time, the form GetOverviewLastClosedWhenUtc reads
            // back.
            LanbeNoSettings.SaveSetting("Overview", "LastClosedWhenUtc", DateTime.UtcNow.Ticks);
            return Task.CompletedTask;
        }

        #endregion

        #region Chat, e-mail, factory helpers

        public void SendChat(string destination, string displayName = null)
        {
            if (string.IsNullOrWhiteSpace(destination)) return;
            // A destination with no colon gets "sip:", so "201" becomes "sip:201"; one with a
            // scheme is passed as given.
            var uri = destination.Contains(":") ? destination : "sip:" + destination.Trim();
            StartShell(uri);
        }

        public void SendEmail(string emailDestination)
        {
            if (string.IsNullOrWhiteSpace(emailDestination)) return;
            StartShell("mailto:" + emailDestination.Trim());
        }

        private void StartShell(string uri)
        {
            try
            {
                // Shell execution hands the URI to the system's registered handler; the returned
                // Process, which may be null, is released at once.
                Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true })?.Dispose();
            }
            catch (Exception ex)
            {
                _log.Warn($"Unable to open '{uri}'", ex);
                // Besides the log, the failure is shown to the user through NotificationService.
                NotificationService.Warn(ex.Message);
            }
        }

        public ICredentialStore CreateCredentialStore() => new CredentialStore();

        public ILanbeNoSearch GetLanbeNoSearch(IMonitorService monitorService, int? maxRows = null)
        {
            // Without maxRows, searches return at most 50 rows.
            return new LanbeNoSearch(this, maxRows ?? 50);
        }

        #endregion

        #region Shutdown

        public void Shutdown()
        {
            _log.Info("Shutdown()");
            Dispose();
        }

        /// <summary>
        /// Ends the session (waiting at most two seconds, as the program exits right after) and
        /// releases the services.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            // Set first, so a second call, even during the log off below, returns at once.
            _disposed = true;
            // Set before the log off so services see the shutdown while their logoff work runs.
            IsClientPendingShutdown = true;
            try
            {
                // The wait gives up after two seconds and shutdown goes on; an exception from the
                // log off surfaces through Wait and is logged below.
                if (_context != null)
                    LogOffAsync().Wait(TimeSpan.FromSeconds(2));
            }
            catch (Exception ex)
            {
                _log.Error("Log off at shutdown failed", ex);
            }
            // The date timer stops before users and services go away, so its callback can no
            // longer raise changes.
            _dateTimer.Dispose();
            ClearUsers();
            // Services are disposed in this order; null ones and those without IDisposable are
            // skipped, and each failure is logged so the rest are still disposed.
            foreach (var disposable in new object[]
            {
                ContentService, HotkeyService, BuddyService, PlannedCallsService, WhitelabelService, ContactService,
                HeadsetService, MediaplayerService, SoundManager, MediaDeviceManager, NameResolutionService,
                UserDataService, HealthService
            }.OfType<IDisposable>())
            {
                try
                {
                    disposable.Dispose();
                }
                catch (Exception ex)
                {
                    _log.Warn($"Dispose of {disposable.GetType().Name} failed", ex);
                }
            }
            // The server context is disposed after everything that may use it, and the field is
            // cleared so IsLoggedIn reads false.
            _context?.Dispose();
            _context = null;
            if (ClientContext == this)
                ClientContext = null;
        }

        #endregion
    }
}
