/*
 * Wraps one call-group membership from the telephony layer as a bindable group object that tracks
 * the group's members, queued calls, active mode, voicemail count, statistics and call history.
 * The constructor copies the membership's current state, loads members and calls, and then
 * subscribes to membership, ACL, mode-collection and child-object events. Each handler updates
 * local state and raises change notifications or group events. Members load asynchronously: each
 * address is looked up as a user, and the `_members` and `_membersLoading` lists are guarded by a
 * lock on `_members`. Dispose nulls the membership first, detaches every handler, and disposes the
 * calls, members, active mode and voicemail service.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Welnolin;
using Welnolin.LanbeNo;
using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.Messaging;
using Welnolin.LanbeNo.Monitoring;
using Welnolin.LanbeNo.Softphone;
using Welnolin.LanbeNo.Telephony;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Infrastructure.Properties;
using LanbeNo.Ui.Services.Extensions;

namespace LanbeNo.Ui.Services
{
    /// <summary>
    /// Represents a LanbeNo call group.
    /// </summary>
    public sealed class Group
        : LanbeNoObject, IGroup, IComparable, IDisposable
    {
        /// <summary>
        /// Queued calls keyed by the call's ObjectId, so a repeated add event for the same call is
        /// ignored.
        /// </summary>
        private readonly IDictionary<string, IGroupCall> _groupCalls;
        /// <summary>
        /// Modes the group can switch to; reads and writes inside this class lock on the collection
        /// itself.
        /// </summary>
        private readonly SmartCollection<IGroupMode> _availableModes;
        /// <summary>
        /// Call history kept newest first by DateCreatedUtc; every access locks on this list.
        /// </summary>
        private readonly List<ICallHistory> _history;

        private readonly LogWriter _log;
        // Any one of these lets the user set the group's mode.
        private static readonly TGroupPermission[] _modePermissions =
            { TGroupPermission.Administrator, TGroupPermission.EditGroup, TGroupPermission.SetMode };
        /// <summary>
        /// Loaded members; this list is also the lock object for `_membersLoading`.
        /// </summary>
        private readonly List<GroupMember> _members;
        /// <summary>
        /// Current voicemail monitor; only one is subscribed at a time, replaced through
        /// RegisterMWIMonitor.
        /// </summary>
        private MMWIMonitor _mwiMonitor;

        private bool _disposed;

        private string _objectId;
        private string _displayName;
        private string _extension;
        private IExtension _extensionObj;

        private bool _loggedOn;

        /// <summary>
        /// Source membership object; it becomes null after Dispose, and handlers and async loaders
        /// check for null to stop.
        /// </summary>
        private TGroupMembership _membership;

        private TGroupStatus _groupStatus;

        private MTelephonyDataStore _statistics;
        /// <summary>
        /// Count of queued calls, kept in step with `_groupCalls` by InitCalls and
        /// RecalculateActiveCallStatistics.
        /// </summary>
        private int _numQueuedCalls;
        /// <summary>
        /// Longest queue time among current calls; null when there are no calls.
        /// </summary>
        private TimeSpan? _longestQueuedCallTime;

        private readonly ActiveGroupMode _activeGroupMode;

        private bool _hasModes;
        private bool _allowModes;

        /// <summary>
        /// Cached setting: null means it has not been read from settings yet.
        /// </summary>
        private bool? _checkMembersAvailableEnabled;
        private bool? _checkMembersBusyEnabled;
        private int _newVoicemailCount;
        private bool _warnNoUserLoggedIn;
        /// <summary>
        /// Member addresses whose user lookup is still running; they block duplicate loads started
        /// by repeated add events.
        /// </summary>
        private readonly List<string> _membersLoading;

        /// <summary>
        /// Event raised when a call is added to the queue of this group.
        /// </summary>
        public event EventHandler<GroupQueueCallAddedEventArgs> CallAdded;

        /// <summary>
        /// Raised after a call has been removed from the queue, before that call is disposed.
        /// </summary>
        public event EventHandler<GroupQueueCallRemovedEventArgs> CallRemoved;

        /// <summary>
        /// Event raised when a member is added to this group.
        /// </summary>
        public event EventHandler<GroupMemberAddedEventArgs> MemberAdded;

        /// <summary>
        /// Event raised when a member is removed from this group.
        /// </summary>
        public event EventHandler<GroupMemberRemovedEventArgs> MemberRemoved;

        /// <summary>
        /// Raised whenever the history list has been replaced or changed, including when a load
        /// returns no items.
        /// </summary>
        public event EventHandler HistoryLoaded;

        /// <summary>
        /// Initializes a new instance of the <see cref="Group"/> class.
        /// </summary>
        /// <param name="group"></param>
        /// <param name="availableModes"></param>
        public Group(TGroupMembership group, IList<IGroupMode> availableModes)
        {
            // Collections are created before anything else because InitMembers, InitCalls and the
            // event handlers all use them.
            _groupCalls = new Dictionary<string, IGroupCall>();
            _history = new List<ICallHistory>();
            _members = new List<GroupMember>();

            _membersLoading = new List<string>();

            // A null membership is rejected at once; every later step reads from it.
            _membership = group ?? throw new ArgumentNullException(nameof(group));

            // Group logging goes to the "Groups" log writer.
            _log = Platform.Current.GetLogWriter("Groups");

            // A null address becomes an empty string. This value is also the suffix of the
            // per-group settings keys.
            _extension = group.Address ?? "";
            _extensionObj = new Extension(group.Address ?? "", true);

            _displayName = group.DisplayName ?? "";
            _loggedOn = group.LoggedOn;

            _objectId = group.GroupId ?? "";

            // With no ACL, mode changes are not allowed.
            _allowModes = _modePermissions.Any(p => group.ACL?.HasAccess(p) == true);

            _availableModes = new SmartCollection<IGroupMode>(availableModes);

            var clientService = ClientService.ClientContext;

            var loggedIn = clientService.CurrentUser.IsGWUser;

            // Voicemail and history need both a gateway user and a server that reports support for
            // the matching data object type. Without a context, both are false.
            SupportsVoicemail = loggedIn && (clientService.Context?.ServerSupportsDataObject("message", 4) == true);
            SupportsHistory = loggedIn && (clientService.Context?.ServerSupportsDataObject("call-history", 3) == true);

            // Status may be null. In that case no active mode is looked up, and the active mode is
            // loaded with a null status.
            var status = group.Status;

            _groupStatus = status;

            _log.Info("InitGroupMode() Started to Group " + group.Address + " '" + group.DisplayName + "'");

            IGroupMode activeMode = null;
            if (status != null)
            {
                // The mode is matched by ObjectId, ignoring case. An unknown or blank id leaves
                // activeMode null.
                var activeModeObjectId = status.ModeId;
                if (!string.IsNullOrWhiteSpace(activeModeObjectId))
                    activeMode = _availableModes.FirstOrDefault(
                        x => string.Equals(x.ObjectId, activeModeObjectId, StringComparison.InvariantCultureIgnoreCase));

                if (_log.IsDebugEnabled)
                    _log.Debug(
                        "InitGroupMode: Creating active group mode with status: " + status.Title);
            }

            // No lock on `_availableModes` is taken here because no handler has been attached yet.
            _activeGroupMode = new ActiveGroupMode();
            _activeGroupMode.LoadState(status, activeMode);
            _log.Info("InitGroupMode() Done to Group '" + group.Address + "' : '" + group.DisplayName + "'");

            // InitMembers is async void and returns at its first await, so members may still be
            // loading when the constructor finishes.
            InitMembers(group.GetMembers());
            InitCalls(group.ActiveCalls);

            // Statistics may not exist yet. If missing, the group waits for the child to be added
            // and picks it up in OnGroup_ChildDataObjectAdded.
            var statistics = group.FindChild<MTelephonyDataStore>();
            if (statistics != null)
            {
                _statistics = statistics;
            }
            else
            {
                group.ChildAddedEvent += OnGroup_ChildDataObjectAdded;
            }

            // Handlers are attached only after the initial members and calls are loaded from the
            // snapshot.
            group.PropertyChanged += OnGroup_PropertyChanged;
            group.MemberAdded += OnGroup_MemberAdded;
            group.MemberRemoved += OnGroup_MemberRemoved;
            group.CallAdded += OnGroup_CallAdded;
            group.CallRemoved += OnGroup_CallRemoved;

            VoicemailService = new VoicemailService<IGroup>(this);

            // The ACL is watched so AllowModes follows permission changes; a group without an ACL
            // never gets that update.
            var groupAcl = group.ACL;
            if (groupAcl != null)
                groupAcl.PermissionsChanged += OnGroup_AclChanged;
            _availableModes.CollectionChanged += OnAvailableModes_CollectionChanged;

            // History loads in the background with no awaiting; HistoryLoaded signals completion.
            if (SupportsHistory)
                LoadHistoryAsync().Forget();
        }

        /// <summary>
        /// Adopts the first statistics store added under the membership. It then detaches itself,
        /// so later child additions do not replace Statistics.
        /// </summary>
        private void OnGroup_ChildDataObjectAdded(WPObject parent, WPObject child)
        {
            // After Dispose the membership is null and the event is ignored.
            var membership = _membership;
            if (membership == null)
                return;

            if (child is MTelephonyDataStore stats)
            {
                membership.ChildAddedEvent -= OnGroup_ChildDataObjectAdded;
                Statistics = stats;
            }
        }

        internal TGroupMembership Membership => _membership;

        /// <summary>
        /// Swaps which voicemail monitor feeds NewVoicemailCount. Passing the same instance does
        /// nothing; passing null detaches the old one and leaves the count unchanged.
        /// </summary>
        internal void RegisterMWIMonitor(MMWIMonitor monitor)
        {
            var oldMonitor = _mwiMonitor;

            if (ReferenceEquals(oldMonitor, monitor))
                return;

            if (oldMonitor != null)
                oldMonitor.PropertyChanged -= Monitor_PropertyChanged;

            _mwiMonitor = monitor;

            if (monitor != null)
            {
                // The current summary is pushed right away, so the count is correct without
                // waiting for the monitor's next change.
                monitor.PropertyChanged += Monitor_PropertyChanged;
                var msgSummary = monitor.VoiceMessageSummary;
                UpdateMessageSummary(msgSummary);
            }
        }

        /// <summary>
        /// Reads the summary from the stored monitor, not from the sender, and reacts only to
        /// VoiceMessageSummary changes.
        /// </summary>
        private void Monitor_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == null)
                return;

            if (e == null)
                return;

            var monitor = _mwiMonitor;

            if (monitor == null)
                return;

            if (e.PropertyName == nameof(MMWIMonitor.VoiceMessageSummary))
            {
                var msgSummary = monitor.VoiceMessageSummary;

                if (msgSummary != null)
                    UpdateMessageSummary(msgSummary);
            }
        }

        /// <summary>
        /// Only the new-message count is taken from the summary; a null summary leaves the count as
        /// it is.
        /// </summary>
        private void UpdateMessageSummary(MessageSummary newSummary)
        {
            if (newSummary == null)
                return;

            NewVoicemailCount = newSummary.NewMessageCount;
        }

        /// <summary>
        /// Recomputes AllowModes from the current ACL, using the same rule as the constructor: any
        /// one of the mode permissions is enough.
        /// </summary>
        private void OnGroup_AclChanged(object sender, Welnolin.Security.Permissions.PermissionsChangedEventArgs<TGroupPermission> e)
        {
            AllowModes = _modePermissions.Any(p => _membership?.ACL.HasAccess(p) == true);
        }

        /// <summary>
        /// Every collection change recomputes HasModes from the collection under its lock. For
        /// example, removing the last mode turns HasModes false.
        /// </summary>
        private void OnAvailableModes_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                case NotifyCollectionChangedAction.Remove:
                case NotifyCollectionChangedAction.Reset:
                case NotifyCollectionChangedAction.Replace:
                case NotifyCollectionChangedAction.Move:
                    lock (_availableModes)
                    {
                        HasModes = _availableModes.Any();
                    }

                    break;
            }
        }

        /// <summary>
        /// Adds the call only if its ObjectId is new. It then refreshes counts before raising
        /// CallAdded, so handlers and CheckWarnings see the updated NumQueuedCalls.
        /// </summary>
        private void OnGroup_CallAdded(TGroupMembership group, SPCall spCall)
        {
            var callObjectId = spCall.ObjectId;
            var qcs = _groupCalls;

            if (!qcs.ContainsKey(callObjectId))
            {
                AddCall(spCall);

                // AddCall has just stored this key, so the indexer lookup finds it.
                var gqc = qcs[callObjectId];
                if (gqc != null)
                {
                    RecalculateActiveCallStatistics();

                    OnPropertyChanged(nameof(QueuedCalls));

                    CallAdded?.Invoke(this, new GroupQueueCallAddedEventArgs(gqc));

                    // CheckWarnings runs after the count update because it reads
                    // `_numQueuedCalls`.
                    CheckWarnings();
                }
            }
        }

        /// <summary>
        /// Removes a call by ObjectId and ignores unknown ids. The event is raised before the call
        /// is unsubscribed and disposed, so handlers still get a live object.
        /// </summary>
        private void OnGroup_CallRemoved(TGroupMembership group, SPCall spCall)
        {
            var callObjectId = spCall.ObjectId;
            var qcs = _groupCalls;

            if (qcs.TryGetValue(callObjectId, out var gqc))
            {
                qcs.Remove(callObjectId);

                CallRemoved?.Invoke(this, new GroupQueueCallRemovedEventArgs(gqc));

                gqc.PropertyChanged -= OnGroupCall_PropertyChanged;
                gqc.Dispose();

                // Recalculation can lower the longest queue time, which the per-call property
                // handler never does.
                RecalculateActiveCallStatistics();

                OnPropertyChanged(nameof(QueuedCalls));

                // With an empty queue there is nothing to warn about, so the no-agent warning is
                // cleared here.
                if (!qcs.Any())
                    WarnNoUserLoggedIn = false;
            }
        }

        /// <summary>
        /// Decides under the `_members` lock whether to start a load. The address is claimed in
        /// `_membersLoading` before the lock is released, so a second event for the same address
        /// cannot start a parallel load.
        /// </summary>
        private void OnGroup_MemberAdded(TGroupMembership tGroup, TGroupMember tMember)
        {
            if (_log.IsVerboseEnabled)
                _log.Verbose($"EventReceived => Member '{tMember.Address}' was added to Group {tGroup.Address} '{tGroup.DisplayName}'.");

            lock (_members)
            {
                if (_membersLoading.Contains(tMember.Address))
                    return; // Already loading a new member with the same address, wait for it to finish.

                if (IsMemberLoaded(tMember.Address))
                    return; // Already loaded a member with the same address.

                _membersLoading.Add(tMember.Address);
            }

            // The load runs unawaited; MemberAdded is raised from inside it once the user lookup
            // ends.
            LoadNewMemberAsync(tGroup, tMember).Forget();
        }

        /// <summary>
        /// Looks up the user for the member's address. If no user is found, a monitored endpoint
        /// user for the address is used instead. The member is wrapped and stored, then MemberAdded
        /// is raised.
        /// </summary>
        private async Task LoadNewMemberAsync(TGroupMembership tGroup, TGroupMember tMember)
        {
            GroupMember groupMember = null;

            try
            {
                // ConfigureAwait(false) lets the rest run on a pool thread, which is why the list
                // updates below take the lock.
                var user = await ClientService.ClientContext.GetUserWithAddressAsync(tMember.Address).ConfigureAwait(false);

                if (user == null)
                    user = new MonitoredEndpointUser(tMember.Address);

                groupMember = new GroupMember(tMember, user, _extension, _log);
                groupMember.PropertyChanged += OnGroupMember_PropertyChanged;
            }
            catch (Exception ex)
            {
                _log.Error("Error when loading group member", ex);
            }
            finally
            {
                // The finally block always releases the address from `_membersLoading`, even after
                // an error, so a later add event can try again.
                lock (_members)
                {
                    if (groupMember != null)
                    {
                        _members.Add(groupMember);
                    }

                    _membersLoading.Remove(tMember.Address);
                }
            }

            // When loading failed, no member is added and no event or warning check follows.
            if (groupMember != null)
            {
                if (_log.IsVerboseEnabled)
                    _log.Verbose($"Added '{tMember.Address}' as member to Group {tGroup.Address} '{tGroup.DisplayName}'.");

                MemberAdded?.Invoke(this, new GroupMemberAddedEventArgs(groupMember));

                CheckWarnings();
            }
        }

        /// <summary>
        /// Compares addresses exactly and case-sensitively. Callers must hold the `_members` lock.
        /// </summary>
        private bool IsMemberLoaded(string extension)
        {
            foreach (var member in _members)
            {
                if (member.Address == extension)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Matches the member by ObjectId, not by address, and removes only the first match.
        /// </summary>
        private void OnGroup_MemberRemoved(TGroupMembership membership, TGroupMember member)
        {
            _log.Info($"EventReceived => Member '{member.Address}' was removed from Group {membership.Address} '{membership.DisplayName}'.");

            GroupMember groupMember = null;

            lock (_members)
            {
                foreach (var item in _members)
                {
                    if (item != null && member.ObjectId == item.ObjectId)
                    {
                        _members.Remove(item);
                        groupMember = item;
                        // The loop stops right after Remove, because going on with a changed list
                        // would throw on the next step.
                        break;
                    }
                }
            }

            if (groupMember != null)
                MemberRemoved?.Invoke(this, new GroupMemberRemovedEventArgs(groupMember));
        }

        /// <summary>
        /// Only changes to logon state or free state matter here. Both can change the no-agent and
        /// busy warnings and the free-member count.
        /// </summary>
        private void OnGroupMember_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (sender)
            {
                case GroupMember groupMember:
                    {
                        if (e.PropertyName == nameof(IGroupMember.IsLoggedOn))
                        {
                            CheckWarnings();
                            OnPropertyChanged(nameof(FreeMembersCount));
                        }
                        else if (e.PropertyName == nameof(IGroupMember.IsFree))
                        {
                            CheckWarnings();
                            OnPropertyChanged(nameof(FreeMembersCount));
                        }

                        break;
                    }
            }

        }

        /// <summary>
        /// Sets WarnNoUserLoggedIn and may post a notification, but only while calls are queued.
        /// For example, 2 queued calls with 0 logged-on members sets the warning and, if
        /// EnableCheckMembersAvailable is on, posts the empty-group notice.
        /// </summary>
        private void CheckWarnings()
        {
            var hasQueuedCalls = _numQueuedCalls > 0;

            var loggedInAgentCount = 0;

            lock (_members)
            {
                foreach (var member in _members)
                {
                    if (member.IsLoggedOn)
                        loggedInAgentCount++;
                }
            }

            // With no queued calls the warning is cleared and no notification is sent.
            if (hasQueuedCalls)
            {
                var hasLoggedInAgent = loggedInAgentCount > 0;

                WarnNoUserLoggedIn = !hasLoggedInAgent;

                if (!hasLoggedInAgent)
                {
                    if (EnableCheckMembersAvailable)
                        ClientService.ClientContext.NotificationService.Info(string.Format(Resources.NotifyNewCallToEmptyGroup, DisplayName));
                }
                else
                {
                    // With agents logged on, the busy notice goes out only if the setting is on
                    // and none of the logged-on agents is free.
                    if (EnableCheckMembersBusy)
                    {
                        if (AllLoggedInAgentsAreBusy())
                            ClientService.ClientContext.NotificationService.Info(string.Format(Resources.NotifyNewCallToGroupWhenMembersBusy, DisplayName));
                    }
                }
            }
            else
            {
                WarnNoUserLoggedIn = false;
            }
        }

        /// <summary>
        /// Tracks the largest QueuedTime reported by any call. It only raises the value. For
        /// example, a stored 30s and a call reporting 45s gives 45s, while a report of 20s changes
        /// nothing.
        /// </summary>
        private void OnGroupCall_PropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            switch (sender)
            {
                case IGroupCall ic:
                    {
                        switch (propertyChangedEventArgs.PropertyName)
                        {
                            case nameof(IGroupCall.QueuedTime):
                                if (_longestQueuedCallTime == null ||
                                    ( _longestQueuedCallTime < ic.QueuedTime))
                                    LongestQueuedCallTime = ic.QueuedTime;

                                break;
                            default:
                                break;
                        }

                        break;
                    }
            }
        }

        /// <summary>
        /// Membership changes are sent to the UI thread before any bound property is touched.
        /// </summary>
        private void OnGroup_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RunOnUiThread(OnGroup_PropertyChangedEventHandler, sender, e);
        }

        /// <summary>
        /// Maps membership property names onto this object's properties. Count properties only
        /// re-raise their notification because their getters read the membership directly.
        /// </summary>
        private void OnGroup_PropertyChangedEventHandler(object sender, PropertyChangedEventArgs e)
        {
            if (sender == null)
                return;

            if (e == null)
                return;

            if (_log.IsVerboseEnabled)
                _log.Verbose($"OnMembershipPropertyChanged('{e.PropertyName}').");

            var membership = _membership;
            if (membership == null)
            {
                return;
            }

            // Any property not listed here is ignored.
            switch (e.PropertyName)
            {
                case nameof(TGroupMembership.LoggedOn):
                    LoggedOn = membership.LoggedOn;
                    break;
                case nameof(TGroupMembership.DisplayName):
                    DisplayName = membership.DisplayName;
                    break;
                case nameof(TGroupMembership.Status):
                    LoadActiveGroupMode(membership.Status);
                    break;
                case nameof(TGroupMembership.MembersLoggedOff):
                    OnPropertyChanged(nameof(LoggedOffMemberCount));
                    break;
                case nameof(TGroupMembership.MembersLoggedOn):
                    OnPropertyChanged(nameof(LoggedOnMemberCount));
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Gets whether the current user has access to voicemail resources for the group.
        /// </summary>
        public bool SupportsVoicemail { get; }

        /// <summary>
        /// Gets whether the current user has access to the call history resources for the group.
        /// </summary>
        public bool SupportsHistory { get; }

        /// <summary>
        /// Telephony statistics store for the group. It is null until the membership has such a
        /// child, and changes only when a different instance is assigned.
        /// </summary>
        public MTelephonyDataStore Statistics
        {
            get => _statistics;
            private set
            {
                if (!ReferenceEquals(_statistics, value))
                {
                    _statistics = value;
                    OnPropertyChanged(nameof(Statistics));
                }
            }
        }

        /// <summary>
        /// Last status received. It is compared by reference, so a new status object always
        /// notifies.
        /// </summary>
        public TGroupStatus GroupStatus
        {
            get => _groupStatus;
            private set
            {
                if (!ReferenceEquals(_groupStatus, value))
                {
                    _groupStatus = value;
                    OnPropertyChanged(nameof(GroupStatus));
                }
            }
        }

        /// <summary>
        /// Returns a copy made under the lock, so callers can enumerate it while history is being
        /// reloaded.
        /// </summary>
        public IList<ICallHistory> History
        {
            get
            {
                lock (_history)
                {
                    return new List<ICallHistory>(_history);
                }
            }
        }

        /// <summary>
        /// Gets the number of new voicemail messages.
        /// </summary>
        public int NewVoicemailCount
        {
            get => _newVoicemailCount;
            private set
            {
                if (_newVoicemailCount != value)
                {
                    _newVoicemailCount = value;

                    OnPropertyChanged(nameof(NewVoicemailCount));
                }
            }
        }

        /// <summary>
        /// Returns the members known so far. Members still loading in InitMembers or
        /// LoadNewMemberAsync are not yet included.
        /// </summary>
        public List<IGroupMember> Members
        {
            get
            {
                lock (_members)
                {
                    // Create a copy of the members in the list so that we will not
                    // risk the list being modified while the caller browsing it.
                    return new List<IGroupMember>(_members);
                }
            }
        }

        /// <summary>
        /// Counts members that are both logged on and free. For example, 4 members with 3 logged
        /// on, of which 1 is free, gives 1.
        /// </summary>
        public int FreeMembersCount
        {
            get
            {
                var freeMembersCount = 0;

                lock (_members)
                {
                    foreach (var member in _members)
                    {
                        if (member.IsLoggedOn)
                        {
                            if (member.IsFree)
                                freeMembersCount++;
                        }
                    }
                }

                return freeMembersCount;
            }
        }

        /// <summary>
        /// These counts come from the membership and read 0 once Dispose has cleared it.
        /// </summary>
        public int LoggedOnMemberCount => _membership?.MembersLoggedOn ?? 0;

        public int LoggedOffMemberCount => _membership?.MembersLoggedOff ?? 0;

        public int TotalMemberCount => _membership?.MemberCount ?? 0;

        #region IGroupMode participation

        /// <summary>
        /// Gets all the available modes supported by the group.
        /// </summary>
        public IEnumerable<IGroupMode> Modes
        {
            // Returns an array snapshot taken under the lock.
            get
            {
                lock (_availableModes)
                {
                    return _availableModes.ToArray();
                }
            }
        }

        /// <summary>
        /// Gets whether to show the mode options.
        /// </summary>
        public bool HasModes
        {
            get => _hasModes;
            private set
            {
                if (_hasModes != value)
                {
                    _hasModes = value;

                    OnPropertyChanged(nameof(HasModes));
                }
            }
        }

        /// <summary>
        /// Gets whether to allow mode changes using the group's options.
        /// </summary>
        public bool AllowModes
        {
            get => _allowModes;
            private set
            {
                if (_allowModes != value)
                {
                    _allowModes = value;
                    OnPropertyChanged(nameof(AllowModes));
                }
            }
        }

        /// <summary>
        /// Gets the active mode of the group.
        /// </summary>
        public IActiveGroupMode ActiveMode => _activeGroupMode;

        #endregion

        #region IGroupMode collection management

        /// <summary>
        /// Add the given <see cref="IGroupMode"/> to the availables modes within the group.
        /// </summary>
        /// <param name="mode"></param>
        public void AddMode(IGroupMode mode)
        {
            // Adding a mode raises CollectionChanged, which updates HasModes.
            lock (_availableModes)
            {
                _availableModes.Add(mode);
            }
        }

        /// <summary>
        /// Adds the given <see cref="IGroupMode"/> to the available modes within the group if it does not already
        /// exist within the collection.
        /// </summary>
        /// <param name="mode"></param>
        /// <returns><c>True</c> if the mode had been added otherwise <c>false</c>.</returns>
        public bool AddModeIfNotExists(IGroupMode mode)
        {
            // The check and the add happen under one lock, so two callers cannot both add the same
            // mode. Equality follows the mode's own Equals.
            lock (_availableModes)
            {
                if (!_availableModes.Contains(mode))
                {
                    _availableModes.Add(mode);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Attempts to remove the given <see cref="IGroupMode"/> from the group's available modes.
        /// </summary>
        /// <param name="mode"></param>
        /// <returns></returns>
        public bool RemoveMode(IGroupMode mode)
        {
            lock (_availableModes)
            {
                return _availableModes.Remove(mode);
            }
        }

        /// <summary>
        /// Gets whether the group contains the given <see cref="IGroupMode"/>.
        /// </summary>
        /// <param name="mode"></param>
        /// <returns></returns>
        public bool HasMode(IGroupMode mode)
        {
            lock (_availableModes)
            {
                return _availableModes.Contains(mode);
            }
        }

        /// <summary>
        /// Gets the available modes as a <see cref="SmartCollection{T}"/>.
        /// </summary>
        public SmartCollection<IGroupMode> AvailableModes => _availableModes;

        #endregion

        /// <summary>
        /// Gets the number of calls currently queued for this group.
        /// </summary>
        public int NumQueuedCalls
        {
            get => _numQueuedCalls;
            private set
            {
                if (_numQueuedCalls != value)
                {
                    _numQueuedCalls = value;

                    OnPropertyChanged(nameof(NumQueuedCalls));

                    if (_log.IsVerboseEnabled)
                        _log.Verbose($"Group {Extension} '{DisplayName}' changed NumQueuedCalls to {_numQueuedCalls}.");
                }
            }
        }

        /// <summary>
        /// Negative or null values are stored as null. For example, setting -5s stores null, and so
        /// does TimeSpan.MinValue.
        /// </summary>
        public TimeSpan? LongestQueuedCallTime
        {
            get => _longestQueuedCallTime;
            private set
            {
                if (_longestQueuedCallTime != value)
                {
                    if (value == null || value < TimeSpan.Zero)
                        _longestQueuedCallTime = null;
                    else
                        _longestQueuedCallTime = value;

                    OnPropertyChanged(nameof(LongestQueuedCallTime));

                    if (_log.IsVerboseEnabled)
                        _log.Verbose($"Group {Extension} '{DisplayName}' changed LongestQueuedCallTime to {_longestQueuedCallTime}.");
                }
            }
        }

        /// <summary>
        /// Changing the extension does not update ExtensionObj or reload the cached per-extension
        /// settings.
        /// </summary>
        public string Extension
        {
            get => _extension;
            set
            {
                if (_extension != value)
                {
                    _extension = value;

                    OnPropertyChanged(nameof(Extension));
                }
            }
        }

        public IExtension ExtensionObj
        {
            get => _extensionObj;
            private set
            {
                if (_extensionObj != value)
                {
                    _extensionObj = value;

                    OnPropertyChanged(nameof(ExtensionObj));
                }
            }
        }

        public override string ObjectId
        {
            get => _objectId;
            set
            {
                if (_objectId != value)
                {
                    _objectId = value;

                    OnPropertyChanged(nameof(ObjectId));
                }
            }
        }

        public string MembershipObjectId => _membership.ObjectId;

        /// <summary>
        /// A membership DisplayName change arrives here through
        /// OnGroup_PropertyChangedEventHandler.
        /// </summary>
        public string DisplayName
        {
            get => _displayName;
            set
            {
                if (_displayName != value)
                {
                    _displayName = value;

                    OnPropertyChanged(nameof(DisplayName));
                }
            }
        }

        /// <summary>
        /// Gets or sets a boolean value indicating if the user is logged on to the group or not.
        /// </summary>
        public bool LoggedOn
        {
            get => _loggedOn;
            set
            {
                if (_loggedOn != value)
                {
                    _loggedOn = value;

                    OnPropertyChanged(nameof(LoggedOn));

                    // Logon changes are logged at info level, unlike the other property changes.
                    _log.Info($"Group {Extension} '{DisplayName}' changed LoggedOn to {value}.");
                }
            }
        }

        public ContentItemType ContentType => ContentItemType.Group;

        /// <summary>
        /// Gets the queued calls for this group.
        /// </summary>
        public IDictionary<string, IGroupCall> QueuedCalls => _groupCalls;

        /// <summary>
        /// Disposes the stored calls and resets the counters straight through the fields, with no
        /// change notifications. It is used only while calls are being initialised.
        /// </summary>
        private void ClearGroupCalls()
        {
            foreach (var kvp in _groupCalls)
                kvp.Value.Dispose();

            _groupCalls.Clear();

            _numQueuedCalls = 0;
            _longestQueuedCallTime = null;
        }

        /// <summary>
        /// Wraps a call and subscribes to its changes. A call whose ObjectId is already stored is
        /// skipped.
        /// </summary>
        private void AddCall(SPCall groupCallObject)
        {
            var callObjectId = groupCallObject.ObjectId;

            if (!_groupCalls.ContainsKey(callObjectId))
            {
                var qc = new GroupCall(groupCallObject);
                qc.PropertyChanged += OnGroupCall_PropertyChanged;

                _groupCalls[callObjectId] = qc;
            }
        }

        /// <summary>
        /// Fills the queue from the membership's current calls and sets the counters without
        /// notifications. Stored calls are cleared only when the new list is not empty.
        /// </summary>
        private void InitCalls(IReadOnlyList<SPCall> activeCalls)
        {
            _log.Info("InitGroupCalls() Started to Group " + _membership.Address + " '" + _membership.DisplayName + "'");

            if (activeCalls != null && activeCalls.Any())
            {
                if (_log.IsVerboseEnabled)
                    _log.Verbose(string.Format("Call count: {0}.", activeCalls.Count));

                ClearGroupCalls();

                foreach (var cpoQueue in activeCalls)
                {
                    AddCall(cpoQueue);
                }
            }

            var callCount = _groupCalls.Count;
            if (callCount > 0)
            {
                _numQueuedCalls = callCount;

                // Starting from MinValue makes the first call always win. A call with no
                // QueuedTime counts as zero. For example, times of 10s, none and 40s give 40s.
                _longestQueuedCallTime = TimeSpan.MinValue;

                foreach (var kvp in _groupCalls)
                {
                    var queuedTime = kvp.Value.QueuedTime ?? TimeSpan.Zero;
                    if (queuedTime > (_longestQueuedCallTime ?? TimeSpan.Zero))
                        _longestQueuedCallTime = queuedTime;
                }
            }
            else
            {
                _numQueuedCalls = 0;
                _longestQueuedCallTime = null;
            }

            _log.Info("InitGroupCalls() Done to Group " + _membership.Address + " '" + _membership.DisplayName + "'");
        }

        /// <summary>
        /// Replaces History with the group's call-history objects, newest first. Returns false when
        /// history is unsupported or an exception occurs; in either case the current history is
        /// kept. Otherwise returns true and raises HistoryLoaded.
        /// </summary>
        public async Task<bool> LoadHistoryAsync()
        {
            if (!SupportsHistory)
                return false;

            if (_log.IsVerboseEnabled)
                _log.Verbose(
                    $"Loading Flexi CallHistory for group by querying data objects of type 'telephony-group'.");

            var historyItems = new List<ICallHistory>();

            var clientService = ClientService.ClientContext;

            var context = clientService.Context;
            if (context != null)
            {
                try
                {
                    // The query is made from the group's point of view, using a reference to the
                    // group's data object built from its GroupId.
                    var objectRef =
                        context.Core.CreateDataObjectReference("telephony-group", _membership.GroupId);

                    var result = await ClientService.ClientContext.Context.Core.QueryDataObjectsAsync(
                        "call-history", DataObjectContext.WithPointOfView(objectRef));

                    if (result.Result)
                    {
                        if (_log.IsVerboseEnabled)
                            _log.Verbose(
                                $"  Loading {result.Value.Count} history items.");

                        var items = new List<ICallHistory>();

                        foreach (var dataObject in result.Value)
                        {
                            // Null entries in the result are skipped.
                            if (dataObject == null)
                                continue;

                            var call = dataObject.AsCallHistory();

                            var item = new CallHistory(call, _log);

                            items.Add(item);
                        }

                        historyItems =
                            items
                                .OrderByDescending(o => o.DateCreatedUtc)
                                .ToList();

                    }
                    else
                    {
                        // A failed query leaves historyItems empty, so the history below is
                        // cleared and the method still returns true.
                        _log.Error($"Failed to query history items [{result.Result.Code}] {result.Result.DetailedText}");
                    }
                }
                catch (Exception ex)
                {
                    _log.Error("Error when loading history items for group", ex);

                    return false;
                }
            }

            // The list is cleared and refilled under one lock, so readers of History never see a
            // half-filled list.
            lock (_history)
            {
                _history.Clear();
                _history.AddRange(historyItems);
            }

            if (!historyItems.Any())
            {
                _log.Warn("Not a single history item returned..");
            }
            else
            {
                _log.Info($"{historyItems.Count} history items have been loaded..");
            }

            HistoryLoaded?.Invoke(this, EventArgs.Empty);

            return true;
        }

        /// <summary>
        /// Inserts one history item and re-sorts the whole list newest first under the lock.
        /// HistoryLoaded is raised after the lock is released.
        /// </summary>
        public void AddHistory(Welnolin.LanbeNo.DataObjects.Classes.CallHistoryDataObject historyDataObject)
        {
            var historyItem = new CallHistory(historyDataObject, _log);

            lock (_history)
            {
                var temporaryList = new List<ICallHistory>(_history);
                temporaryList.Add(historyItem);

                _history.Clear();

                var items =
                    temporaryList
                        .OrderByDescending(o => o.DateCreatedUtc);
                _history.AddRange(items);
            }

            HistoryLoaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Removes the first item with a matching ObjectId. HistoryLoaded is raised even when no
        /// item matched, and it is raised while the lock is still held.
        /// </summary>
        public void DeleteHistory(string objectId)
        {
            lock (_history)
            {
                var history = _history.FirstOrDefault(h => h.ObjectId == objectId);

                if (history != null)
                    _history.Remove(history);

                HistoryLoaded?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// LoggedOn is cleared first so its change notification goes out before the base unload
        /// runs.
        /// </summary>
        public override void Unload()
        {
            LoggedOn = false;

            base.Unload();
        }

        /// <summary>
        /// Applies a new membership status. The status is stored, the matching mode is looked up
        /// under the modes lock, and the active mode is loaded. A null status clears the active
        /// mode. ActiveMode notification is raised in every case.
        /// </summary>
        private void LoadActiveGroupMode(TGroupStatus newStatus)
        {
            GroupStatus = newStatus;

            _log.Info("LoadGroupMode() Started to Group '" + _membership.Address + "' : '" + _membership.DisplayName + "'");

            if (newStatus != null)
            {
                var activeModeObjectId = newStatus.ModeId;
                IGroupMode activeMode = null;

                if (!string.IsNullOrWhiteSpace(activeModeObjectId))
                {
                    lock (_availableModes)
                    {
                        activeMode = _availableModes.FirstOrDefault(
                            x => string.Equals(x.ObjectId, activeModeObjectId, StringComparison.InvariantCultureIgnoreCase));
                    }
                }

                _activeGroupMode.LoadState(newStatus, activeMode);
            }
            else
            {
                _activeGroupMode.Clear();
            }

            OnPropertyChanged(nameof(ActiveMode));

            _log.Info("LoadGroupMode() Done to Group '" + _membership.Address + "' : '" + _membership.DisplayName + "'");
        }

        /// <summary>
        /// Async void, so the constructor does not wait for it. Users are looked up one at a time,
        /// and the results are published to `_members` together after the loop. No MemberAdded
        /// event is raised for these initial members.
        /// </summary>
        private async void InitMembers(IReadOnlyList<TGroupMember> membersToInit)
        {
            if (membersToInit == null)
                return;

            _log.Info("InitMembers() Started to Group " + _membership.Address + " '" + _membership.DisplayName + "'");

            if (membersToInit.Any())
            {
                if (_log.IsVerboseEnabled)
                    _log.Verbose(string.Format("Members count: {0}.", membersToInit.Count));

                var tempMembers = new List<GroupMember>();

                foreach (var member in membersToInit)
                {
                    try
                    {
                        // No ConfigureAwait here, so each continuation resumes on the captured
                        // context, if there is one.
                        var user = await ClientService.ClientContext.GetUserWithAddressAsync(member.Address);
                        // A group disposed while its members load has no membership left.
                        if (_membership == null)
                            return;

                        if (user == null)
                            user = new MonitoredEndpointUser(member.Address);

                        var groupMember = new GroupMember(member, user, Extension, _log);
                        tempMembers.Add(groupMember);
                        groupMember.PropertyChanged += OnGroupMember_PropertyChanged;

                        if (_log.IsVerboseEnabled)
                            _log.Verbose(
                                $"Added '{member.Address}' as member to Group {_membership.Address} '{_membership.DisplayName}'.");

                    }
                    catch (Exception ex)
                    {
                        // A failed lookup skips only that member; the others still load.
                        _log.Error("Error when initializing member " + member?.ObjectId, ex);
                    }
                }

                // The list is sorted before it is published, so Members sees the initial set
                // already in order.
                tempMembers.BubbleSort();

                lock (_members)
                {
                    _members.AddRange(tempMembers);
                }

                _log.Info(string.Format("InitMembers() : Finished loading {0} members into Group {1} '{2}'",
                    tempMembers.Count, _membership.Address, _membership.DisplayName));
            }
            else
            {
                _log.Info(
                    "InitMembers() : No members loaded into Group " + _membership.Address + " '" + _membership.DisplayName + "'");
            }
        }

        /// <summary>
        /// Returns true only when the membership reports ErrorCode.Success; every other code is
        /// logged and returns false.
        /// </summary>
        public async Task<bool> LogOnAsync()
        {
            var result = await Membership.LogonAsync().ConfigureAwait(false);

            _log.Info($"LogOnAsync() to group '{Extension}' '{DisplayName}' returns {result.Code}.");

            return result.Code == ErrorCode.Success;
        }

        public async Task<bool> LogOffAsync()
        {
            var result = await Membership.LogoffAsync().ConfigureAwait(false);

            _log.Info($"LogOffAsync() to group '{Extension}' '{DisplayName}' returns {result.Code}.");

            return result.Code == ErrorCode.Success;
        }

        /// <summary>
        /// Read lazily from settings under a key built from the group's extension, with false as
        /// the default. The setter saves the new value and notifies, and does nothing when the
        /// value is unchanged.
        /// </summary>
        public bool EnableCheckMembersAvailable
        {
            get
            {
                // The value is cached after the first read, so later changes to the extension do
                // not change which key is read.
                if (_checkMembersAvailableEnabled == null)
                    _checkMembersAvailableEnabled = LanbeNoSettings.GetSetting("Groups",
                        "CheckMembersAvailable|" + _extension, false);

                return _checkMembersAvailableEnabled.GetValueOrDefault();
            }
            set
            {
                if (_checkMembersAvailableEnabled == value)
                    return;

                _checkMembersAvailableEnabled = value;
                LanbeNoSettings.SaveSetting("Groups", "CheckMembersAvailable|" + _extension,
                   value);

                OnPropertyChanged(nameof(EnableCheckMembersAvailable));
            }
        }

        public bool EnableCheckMembersBusy
        {
            get
            {
                if (_checkMembersBusyEnabled == null)
                    _checkMembersBusyEnabled = LanbeNoSettings.GetSetting("Groups",
                        "CheckMembersBusy|" + _extension, false);

                return _checkMembersBusyEnabled.GetValueOrDefault();
            }
            set
            {
                if (_checkMembersBusyEnabled == value)
                    return;

                _checkMembersBusyEnabled = value;
                LanbeNoSettings.SaveSetting("Groups", "CheckMembersBusy|" + _extension,
                    value);

                OnPropertyChanged(nameof(EnableCheckMembersBusy));
            }
        }

        public bool WarnNoUserLoggedIn
        {
            get => _warnNoUserLoggedIn;
            set
            {
                if (_warnNoUserLoggedIn != value)
                {
                    _warnNoUserLoggedIn = value;
                    OnPropertyChanged(nameof(WarnNoUserLoggedIn));
                }
            }
        }

        public IVoicemailService VoicemailService { get; }

        /// <summary>
        /// Returns true only when at least one member is logged on and none of the logged-on
        /// members is free. For example, 2 logged-on busy members gives true, and no logged-on
        /// members gives false.
        /// </summary>
        private bool AllLoggedInAgentsAreBusy()
        {
            var anyLoggedIn = false;
            var anyFree = false;

            lock (_members)
            {
                foreach (var member in _members)
                {
                    if (member.IsLoggedOn)
                    {
                        anyLoggedIn = true;

                        if (member.IsFree)
                            anyFree = true;
                    }
                }

                if (anyLoggedIn && !anyFree)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Recounts calls from a snapshot of the dictionary and recomputes the longest queue time
        /// through the setter. Calls without a QueuedTime are skipped. For example, times of 10s,
        /// 40s and 25s set 10s and then 40s.
        /// </summary>
        private void RecalculateActiveCallStatistics()
        {
            var calls = _groupCalls.ToArray();

            var callCount = calls.Length;

            NumQueuedCalls = callCount;

            if (callCount > 0)
            {
                // This reset writes the field directly, so only later setter calls raise a change
                // notification.
                _longestQueuedCallTime = TimeSpan.MinValue;

                foreach (var kvp in calls)
                {
                    if (kvp.Value.QueuedTime != null)
                    {
                        var queuedTime = kvp.Value.QueuedTime.Value;

                        if (queuedTime > (_longestQueuedCallTime ?? TimeSpan.Zero))
                            LongestQueuedCallTime = kvp.Value.QueuedTime;
                    }
                }
            }
            else
            {
                LongestQueuedCallTime = null;
            }
        }

        #region IComparable

        /// <summary>
        /// Orders groups by display name and then extension, both ignoring case. Any object that is
        /// not a Group compares as equal, returning 0.
        /// </summary>
        public int CompareTo(object obj)
        {
            var other = obj as Group;

            if (other == null)
                return 0;

            var ret = string.Compare(DisplayName, other.DisplayName, StringComparison.InvariantCultureIgnoreCase);
            if (ret != 0)
                return ret;

            ret = string.Compare(Extension, other.Extension, StringComparison.InvariantCultureIgnoreCase);

            return ret;
        }

        #endregion

        /// <summary>
        /// Returns null once the group has been disposed.
        /// </summary>
        public override string ToString()
        {
            var membership = _membership;
            if (membership == null)
                return null;

            return string.Intern($"'{membership.DisplayName}' : '{membership.Address}' : '{membership.GroupId}'");
        }

        #region IDisposable Support
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the group in order. Membership is nulled before handlers are detached, so an
        /// InitMembers loop that is still running sees null and stops. Calls and members are copied
        /// to arrays before the lists are cleared, and then disposed.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                CallAdded = null;
                CallRemoved = null;

                var monitor = _mwiMonitor;
                _mwiMonitor = null;
                if (monitor != null)
                    monitor.PropertyChanged -= Monitor_PropertyChanged;

                var membership = _membership;
                _membership = null;
                if (membership != null)
                {
                    membership.PropertyChanged -= OnGroup_PropertyChanged;
                    membership.MemberAdded -= OnGroup_MemberAdded;
                    membership.MemberRemoved -= OnGroup_MemberRemoved;
                    membership.CallAdded -= OnGroup_CallAdded;
                    membership.CallRemoved -= OnGroup_CallRemoved;

                    var acl = membership.ACL;
                    if (acl != null)
                    {
                        acl.PermissionsChanged -= OnGroup_AclChanged;
                    }
                }
                
                _activeGroupMode?.Dispose();

                lock (_availableModes)
                {
                    _availableModes.Clear();
                }

                // The snapshot lets each call be unsubscribed and disposed after the dictionary is
                // already empty.
                var groupCalls= _groupCalls?.Values?.ToArray();
                _groupCalls?.Clear();
                if (groupCalls != null)
                {
                    foreach (var call in groupCalls)
                    {
                        if (call == null)
                            continue;
                        call.PropertyChanged -= OnGroupCall_PropertyChanged;
                        call.Dispose();
                    }
                }

                var members = _members.ToArray();
                _members.Clear();
                foreach (var member in members)
                {
                    member.Dispose();
                }
                VoicemailService?.Dispose();
            }

            _disposed = disposing;
        }
        #endregion
    }
}
