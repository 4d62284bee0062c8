using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Welnolin;
using Welnolin.LanbeNo;
using Welnolin.LanbeNo.Monitoring;
using Welnolin.LanbeNo.Softphone;
using LanbeNo.Ui.Infrastructure;

namespace LanbeNo.Ui.Services
{
    /// <summary>
    /// The server monitor of one address ("tel:" + address), shared by every subscriber of that
    /// address. The presence monitor and the line monitors of the address's device classes arrive
    /// from the server after the start and are published as properties.
    /// </summary>
    public sealed class DeviceMonitor : IDeviceMonitor
    {
        private sealed class Subscriber : IDeviceMonitorSubscriber
        {
            public Subscriber(string subscriberId) => SubscriberId = subscriberId;

            public string SubscriberId { get; }
        }

        private readonly LogWriter _log;
        /// <summary>
        /// This list's lock also guards _start.
        /// </summary>
        private readonly List<IDeviceMonitorSubscriber> _subscribers = new List<IDeviceMonitorSubscriber>();
        private readonly List<MLineMonitor> _lineMonitors = new List<MLineMonitor>();
        private MMonitor _monitor;
        private MPresenceMonitor _presenceMonitor;
        private MLineMonitor _lineMonitor;
        private MTGroupMonitor _groupMonitor;
        private SPLineState _lineState = SPLineState.Unknown;
        private OnlineState _onlineStatus = OnlineState.Offline;
        private Task<bool> _start;
        private bool _disposed;

        public event PropertyChangedEventHandler PropertyChanged;

        public DeviceMonitor(string address)
        {
            Address = address ?? throw new ArgumentNullException(nameof(address));
            _log = Platform.Current.GetLogWriter(LanbeNoPlatformSettings.Logs.Monitor)[address];
        }

        public string Address { get; }

        public OnlineState OnlineStatus
        {
            get => _onlineStatus;
            private set => Set(ref _onlineStatus, value);
        }

        public SPLineState LineState
        {
            get => _lineState;
            set => Set(ref _lineState, value);
        }

        /// <summary>
        /// Set from the monitor's children, and by the buddy service when a buddy's presence
        /// monitor arrives.
        /// </summary>
        public MPresenceMonitor PresenceMonitor
        {
            get => _presenceMonitor;
            set
            {
                if (Set(ref _presenceMonitor, value))
                    UpdateOnlineStatus();
            }
        }

        /// <summary>
        /// The line monitor of the address; with several device classes the first one that arrived.
        /// </summary>
        public MLineMonitor LineMonitor
        {
            get => _lineMonitor;
            private set => Set(ref _lineMonitor, value);
        }

        /// <summary>
        /// The monitor of the address's group memberships, when the server sends one.
        /// </summary>
        public MTGroupMonitor GroupMonitor
        {
            get => _groupMonitor;
            private set => Set(ref _groupMonitor, value);
        }

        public IList<IDeviceMonitorSubscriber> Subscribers
        {
            get
            {
                // Returns a copy, so callers can enumerate it while subscribers change.
                lock (_subscribers)
                    return _subscribers.ToArray();
            }
        }

        public bool IsSubscribing(string subscriberId)
        {
            lock (_subscribers)
                return _subscribers.Any(s => s.SubscriberId == subscriberId);
        }

        public void RegisterSubscriber(string subscriberId)
        {
            lock (_subscribers)
            {
                // A subscriber id is held at most once. Registering it again does nothing.
                if (!_subscribers.Any(s => s.SubscriberId == subscriberId))
                    _subscribers.Add(new Subscriber(subscriberId));
            }
        }

        public void UnRegisterSubscriber(string subscriberId)
        {
            lock (_subscribers)
                _subscribers.RemoveAll(s => s.SubscriberId == subscriberId);
        }

        /// <summary>
        /// The line state over all device classes: Busy when any line is busy, else Online when
        /// any is online, else the state of the first line; Unknown without line monitors.
        /// </summary>
        public SPLineState GetAggregatedLineState()
        {
            SPLineState[] states;
            lock (_lineMonitors)
                states = _lineMonitors.Select(l => l.AggregateLineState).ToArray();

            if (states.Length == 0)
                return SPLineState.Unknown;
            if (states.Contains(SPLineState.Busy))
                return SPLineState.Busy;
            if (states.Contains(SPLineState.Online))
                return SPLineState.Online;
            return states[0];
        }

        /// <summary>
        /// Starts the server monitor once; later calls return the same start, unless it failed.
        /// </summary>
        internal Task<bool> StartAsync(WPContext context)
        {
            lock (_subscribers)
            {
                // A start that is running or has succeeded is shared. Only a start that completed
                // with false is replaced by a new attempt. Result is read only after IsCompleted,
                // so this does not block.
                if (_start == null || (_start.IsCompleted && !_start.Result))
                    _start = StartMonitorAsync(context);
                return _start;
            }
        }

        private async Task<bool> StartMonitorAsync(WPContext context)
        {
            // Without a session the start yields false and can be retried by a later call.
            var session = context?.Session.Current;
            if (session == null)
            {
                _log.Warn("Not monitoring: no session");
                return false;
            }

            WPOutput<MMonitor> output;
            try
            {
                // For example, Address "201" monitors "tel:201".
                output = await session.Monitoring.StartMonitorAsync(new[] { new MonitorTarget(new Uri("tel:" + Address)) }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.Error("Failed to start monitor", ex);
                return false;
            }

            if (!output)
            {
                _log.Warn("Failed to start monitor: " + output.Result);
                return false;
            }

            _monitor = output.Value;
            // Dispose may have run before _monitor was assigned, and so found nothing to stop. The
            // late monitor is stopped here instead.
            if (_disposed)
            {
                _monitor.StopAsync().Forget();
                return false;
            }

            // MonitorAdded replays the monitors already known.
            _monitor.MonitorAdded += OnMonitor_MonitorAdded;
            _monitor.MonitorRemoved += OnMonitor_MonitorRemoved;
            return true;
        }

        private void OnMonitor_MonitorAdded(MMonitor parent, MMonitorBase monitor)
        {
            if (monitor is MPresenceMonitor presence)
            {
                PresenceMonitor = presence;
            }
            else if (monitor is MTGroupMonitor group)
            {
                GroupMonitor = group;
            }
            else if (monitor is MLineMonitor line)
            {
                // LineMonitor keeps the first line that arrived. Later lines only enter the
                // aggregate.
                lock (_lineMonitors)
                    _lineMonitors.Add(line);
                line.PropertyChanged += OnLineMonitor_PropertyChanged;
                if (LineMonitor == null)
                    LineMonitor = line;
                LineState = GetAggregatedLineState();
                UpdateOnlineStatus();
            }
            else if (monitor is MCallMonitor callMonitor && ClientService.ClientContext?.CurrentUser is IUser user
                     && user.Extension == Address && user.CallService is CallService<IUser> calls)
            {
                // The identity user's own call monitor places the desk-phone calls; its SPCall
                // children are the user's monitored calls. (A monitor may be reported twice.)
                calls.OnCallMonitorCreated(parent, callMonitor);
                // Detaching before attaching keeps one handler even when the same monitor is
                // reported again.
                callMonitor.ChildAddedEvent -= OnCallMonitor_ChildAdded;
                callMonitor.ChildAddedEvent += OnCallMonitor_ChildAdded;
            }
        }

        private static void OnCallMonitor_ChildAdded(WPObject parent, WPObject child)
        {
            // Resolved through the client context on each child, so calls go to whichever user is
            // current then.
            if (child is SPCall call && ClientService.ClientContext?.CurrentUser?.CallService is CallService<IUser> calls)
                calls.OnCallCreated(call);
        }

        private void OnMonitor_MonitorRemoved(MMonitor parent, MMonitorBase monitor)
        {
            // Matched by reference, so removing a monitor that is no longer current leaves the
            // current one in place.
            if (ReferenceEquals(monitor, _presenceMonitor))
            {
                PresenceMonitor = null;
            }
            else if (ReferenceEquals(monitor, _groupMonitor))
            {
                GroupMonitor = null;
            }
            else if (monitor is MLineMonitor line)
            {
                // Detached first, so a removed line cannot change LineState any more.
                line.PropertyChanged -= OnLineMonitor_PropertyChanged;
                lock (_lineMonitors)
                    _lineMonitors.Remove(line);
                if (ReferenceEquals(line, _lineMonitor))
                {
                    // The next remaining line takes over, or null when none is left.
                    lock (_lineMonitors)
                        LineMonitor = _lineMonitors.FirstOrDefault();
                }
                LineState = GetAggregatedLineState();
                UpdateOnlineStatus();
            }
        }

        private void OnLineMonitor_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Other property changes of a line do not affect the aggregate.
            if (e.PropertyName == nameof(MLineMonitor.AggregateLineState))
                LineState = GetAggregatedLineState();
        }

        private void UpdateOnlineStatus()
        {
            bool haveLine;
            lock (_lineMonitors)
                haveLine = _lineMonitors.Count > 0;
            var havePresence = _presenceMonitor != null;

            // Online needs both a line and presence, PartiallyOnline needs one of them, and
            // Offline means neither.
            OnlineStatus = haveLine && havePresence ? OnlineState.Online
                : haveLine || havePresence ? OnlineState.PartiallyOnline
                : OnlineState.Offline;
        }

        /// <summary>
        /// Raises PropertyChanged with the calling property's name, and returns true only when the
        /// value actually changed.
        /// </summary>
        private bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }

        public override string ToString() => $"DeviceMonitor '{Address}' ({_subscribers.Count} subscriber(s))";

        public void Dispose()
        {
            // Idempotent. The flag is also checked by a start that finishes afterwards.
            if (_disposed)
                return;
            _disposed = true;

            var monitor = _monitor;
            if (monitor != null)
            {
                monitor.MonitorAdded -= OnMonitor_MonitorAdded;
                monitor.MonitorRemoved -= OnMonitor_MonitorRemoved;
                // The stop is not awaited, so Dispose returns at once.
                monitor.StopAsync().Forget();
            }

            lock (_lineMonitors)
            {
                foreach (var line in _lineMonitors)
                    line.PropertyChanged -= OnLineMonitor_PropertyChanged;
                _lineMonitors.Clear();
            }

            lock (_subscribers)
                _subscribers.Clear();
            PropertyChanged = null;
        }
    }
}
