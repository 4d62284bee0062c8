using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Welnolin;
using Welnolin.LanbeNo;
using Welnolin.LanbeNo.DataObjects.Classes;
using Welnolin.LanbeNo.Monitoring;
using Welnolin.LanbeNo.Telephony;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Infrastructure.Helpers;

namespace LanbeNo.Ui.Services
{
    /// <summary>
    /// The groups of the owner: one Group per membership of the group monitor that arrives with
    /// the owner's device monitor, with the group modes related to it. Loaded while the service is
    /// started.
    /// </summary>
    public sealed class GroupService<TParent> : ServiceBase<TParent>, IGroupService
        where TParent : class
    {
        /// <summary>
        /// Both lists are locked on themselves; readers get snapshots through Groups.
        /// </summary>
        private readonly List<Group> _groups = new List<Group>();
        private readonly List<GroupMode> _modes = new List<GroupMode>();
        private DeviceMonitor _deviceMonitor;
        private MTGroupMonitor _groupMonitor;
        private bool _disposed;

        public event EventHandler<EventArgs> GroupsLoaded;
        public event EventHandler<EventArgs> GroupModesLoaded;
        public event EventHandler<GroupLoginStateChangedEventArgs> GroupLoginStateChanged;

        public GroupService(TParent owner)
            : base(Platform.Current.GetLogWriter(LanbeNoPlatformSettings.Logs.Groups)["GroupService"])
        {
            Owner = owner;
            // An owner that does not notify has its monitor read only when the service starts.
            if (owner is INotifyPropertyChanged notifier)
                notifier.PropertyChanged += OnOwner_PropertyChanged;
        }

        public IReadOnlyList<IGroup> Groups
        {
            get
            {
                lock (_groups)
                    return _groups.ToArray();
            }
        }

        /// <summary>
        /// Summed over a snapshot, so groups added or removed meanwhile do not disturb it.
        /// </summary>
        public int NewVoicemailTotalCount => Groups.OfType<Group>().Sum(g => g.NewVoicemailCount);

        /// <summary>
        /// The groups whose name or extension matches the filter, by name.
        /// </summary>
        public IEnumerable<IGroup> FindGroups(string filter, int? maxCount = null, bool requirePhonenumber = false)
        {
            // An invalid pattern is logged and finds no groups.
            Regex regex;
            try
            {
                regex = new Regex(RegularExpressionHelper.RegexFromFilter(filter), RegexOptions.IgnoreCase);
            }
            catch (ArgumentException ex)
            {
                Log.Warn("Failed to generate group search filter", ex);
                return Enumerable.Empty<IGroup>();
            }

            var matches = Groups
                .Where(g => regex.IsMatch(g.DisplayName ?? "") || regex.IsMatch(g.Extension ?? ""))
                .Where(g => !requirePhonenumber || !string.IsNullOrWhiteSpace(g.Extension))
                .OrderBy(g => g.DisplayName);
            // A maxCount that is null, zero or negative means no limit. The result is a list, so
            // later changes to the groups do not change it.
            return maxCount > 0 ? matches.Take(maxCount.Value).ToList() : matches.ToList();
        }

        public async Task LoadGroupModesAsync()
        {
            // While logged off, the modes stay as they were.
            var context = ClientService.ClientContext?.Context;
            if (context == null)
                return;

            var output = await context.Core.QueryDataObjectsAsync(TelephonyGroupModeDataObject.NAME).ConfigureAwait(false);
            if (!output.Result)
            {
                Log.Warn($"Failed to load the group modes: {output.Result.DetailedText}");
                return;
            }

            // Null data objects and ones that are not group modes are dropped.
            var modes = output.Value.Select(d => d?.AsTelephonyGroupMode()).Where(m => m != null).Select(m => new GroupMode(m)).ToList();
            // Replaced under the lock, so a membership added meanwhile sees either the old set or
            // the new one, never a partial one.
            lock (_modes)
            {
                _modes.Clear();
                _modes.AddRange(modes);
            }

            // Groups already loaded get the related new modes. AddModeIfNotExists avoids
            // duplicates, and modes no longer listed stay on the group.
            foreach (var group in Groups)
            {
                foreach (var mode in modes.Where(m => m.IsRelated(group)))
                    group.AddModeIfNotExists(mode);
            }

            Log.Info($"Loaded {modes.Count} group mode(s).");
            GroupModesLoaded?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnStarting()
        {
            AttachMonitor();
        }

        protected override void OnStopping()
        {
            SetGroupMonitor(null);
        }

        public override void Clear()
        {
            Group[] groups;
            lock (_groups)
            {
                groups = _groups.ToArray();
                _groups.Clear();
            }

            foreach (var group in groups)
            {
                group.PropertyChanged -= OnGroup_PropertyChanged;
                group.Dispose();
            }
        }

        private void OnOwner_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IUser.Monitor))
                AttachMonitor();
        }

        private void OnDeviceMonitor_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(DeviceMonitor.GroupMonitor))
                AttachMonitor();
        }

        /// <summary>
        /// Follows the owner's device monitor and, while started, its group monitor.
        /// </summary>
        private void AttachMonitor()
        {
            // If the owner is not an IUser or its monitor is not a DeviceMonitor, this is null,
            // which drops the group monitor.
            var deviceMonitor = (Owner as IUser)?.Monitor as DeviceMonitor;
            if (!ReferenceEquals(deviceMonitor, _deviceMonitor))
            {
                if (_deviceMonitor != null)
                    _deviceMonitor.PropertyChanged -= OnDeviceMonitor_PropertyChanged;
                _deviceMonitor = deviceMonitor;
                if (deviceMonitor != null)
                    deviceMonitor.PropertyChanged += OnDeviceMonitor_PropertyChanged;
            }

            // While stopped, the group monitor is dropped and the groups cleared, but the device
            // monitor stays followed.
            SetGroupMonitor(IsStarted ? deviceMonitor?.GroupMonitor : null);
        }

        private void SetGroupMonitor(MTGroupMonitor monitor)
        {
            var old = _groupMonitor;
            // The same monitor again changes nothing and loads nothing twice.
            if (ReferenceEquals(old, monitor))
                return;

            if (old != null)
            {
                old.GroupMembershipAdded -= OnGroupMembershipAdded;
                old.GroupMembershipRemoved -= OnGroupMembershipRemoved;
                // The old monitor's groups are cleared before the switch, so groups of two
                // monitors never mix.
                Clear();
            }

            _groupMonitor = monitor;
            if (Owner is User user)
                user.GroupMonitor = monitor;

            if (monitor != null)
                LoadGroupsAsync(monitor).Forget();
        }

        private async Task LoadGroupsAsync(MTGroupMonitor monitor)
        {
            try
            {
                // Modes load first, so groups built from the replayed memberships get their
                // related modes. A failure here is logged, and the groups still load without
                // modes.
                await LoadGroupModesAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error("Failed to load the group modes", ex);
            }

            // The monitor was replaced or dropped during the wait; subscribing to it would load
            // stale groups.
            if (!ReferenceEquals(monitor, _groupMonitor))
                return;

            // Adding the handler replays the memberships already there.
            monitor.GroupMembershipAdded += OnGroupMembershipAdded;
            monitor.GroupMembershipRemoved += OnGroupMembershipRemoved;

            Log.Info($"Loaded {Groups.Count} group(s).");
            GroupsLoaded?.Invoke(this, EventArgs.Empty);
        }

        private void OnGroupMembershipAdded(MTGroupMonitor monitor, TGroupMembership membership)
        {
            Group group;
            lock (_groups)
            {
                // A membership already listed is ignored, so the replay and a live event cannot
                // add it twice.
                if (_groups.Any(g => g.MembershipObjectId == membership.ObjectId))
                    return;

                List<IGroupMode> modes;
                // Lock order is _groups, then _modes. LoadGroupModesAsync takes _modes alone, so
                // the two locks are never taken the other way round.
                lock (_modes)
                    modes = _modes.Where(m => m.IsRelated(membership)).ToList<IGroupMode>();
                group = new Group(membership, modes);
                _groups.Add(group);
            }

            // The handler is attached and the events raised outside the lock.
            group.PropertyChanged += OnGroup_PropertyChanged;
            OnPropertyChanged(nameof(Groups));
            GroupsLoaded?.Invoke(this, EventArgs.Empty);
        }

        private void OnGroupMembershipRemoved(MTGroupMonitor monitor, TGroupMembership membership)
        {
            Group group;
            lock (_groups)
            {
                group = _groups.FirstOrDefault(g => g.MembershipObjectId == membership.ObjectId);
                if (group == null)
                    return;
                _groups.Remove(group);
            }

            group.PropertyChanged -= OnGroup_PropertyChanged;
            group.Dispose();
            OnPropertyChanged(nameof(Groups));
            GroupsLoaded?.Invoke(this, EventArgs.Empty);
        }

        private void OnGroup_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The handler is only attached to Group instances.
            var group = (Group) sender;
            switch (e.PropertyName)
            {
                case nameof(Group.LoggedOn):
                    GroupLoginStateChanged?.Invoke(this, new GroupLoginStateChangedEventArgs(group, group.LoggedOn));
                    break;
                case nameof(Group.NewVoicemailCount):
                    OnPropertyChanged(nameof(NewVoicemailTotalCount));
                    break;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (_disposed)
                return;
            _disposed = true;

            if (disposing)
            {
                if (Owner is INotifyPropertyChanged notifier)
                    notifier.PropertyChanged -= OnOwner_PropertyChanged;
                if (_deviceMonitor != null)
                    _deviceMonitor.PropertyChanged -= OnDeviceMonitor_PropertyChanged;
                // Unsubscribes from the group monitor and clears and disposes the groups. After
                // that, the events are dropped.
                SetGroupMonitor(null);
                GroupsLoaded = null;
                GroupModesLoaded = null;
                GroupLoginStateChanged = null;
            }

            base.Dispose(disposing);
        }
    }
}
