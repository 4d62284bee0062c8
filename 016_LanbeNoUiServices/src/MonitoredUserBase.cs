using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using LanbeNo.Ui.Infrastructure;
using Welnolin;
using Welnolin.LanbeNo.DataObjects.Classes;
using Welnolin.LanbeNo.Monitoring;
using Welnolin.LanbeNo.Presence;
using Welnolin.LanbeNo.Softphone;

namespace LanbeNo.Ui.Services
{
    /// <summary>
    /// Base of the users whose presence and line come from a shared device monitor. StartMonitoring
    /// subscribes to the monitor service for the user's extension; every change of the monitor's
    /// presence or line monitor refreshes the device classes and then lets the subclass compute
    /// its availability in OnAvailabilityStatusUpdated.
    /// </summary>
    public abstract class MonitoredUserBase : ContentItemBase, IDeviceMonitorSubscriber
    {
        private static int _instances;

        /// <summary>
        /// Interlocked gives every instance its own number, even when instances are created on
        /// several threads. It keeps two users on the same extension apart as subscribers: prefix
        /// "Team" and instance 7 give "Team#7".
        /// </summary>
        private readonly int _instanceId = Interlocked.Increment(ref _instances);
        private string _monitorPrefix = "";
        private bool _isMonitoring;

        private IDeviceMonitor _monitor;
        private MPresenceMonitor _presenceMonitor;
        private MLineMonitor _lineMonitor;

        private string _extension;
        private IExtension _extensionObj;
        private string _diversionCode;
        private string _diversionMessage;
        private string _presenceDescription;
        private PresenceStatus _presenceStatus;
        private SPLineState _aggregatedLineState;
        private Uri _unconditionalForwardDestination;
        private bool _haveCall;
        private bool _haveMobileDevices;
        private AggregatedAvailability _availability;

        protected MonitoredUserBase() : base(Platform.Current.GetLogWriter("User"))
        {
            FixedDevices = new UserDeviceClass();
            MobileDevices = new UserDeviceClass();
        }

        public IDeviceMonitor Monitor
        {
            get => _monitor;
            private set
            {
                // The old monitor is captured before Set overwrites the field. Set returns false
                // for the same monitor, which then is not hooked twice.
                var old = _monitor;
                if (!Set(ref _monitor, value)) return;
                if (old != null) old.PropertyChanged -= OnMonitor_PropertyChanged;
                if (value != null) value.PropertyChanged += OnMonitor_PropertyChanged;
                // Runs after hooking, so monitors the device monitor already holds are picked up.
                // With null, it unhooks them.
                ReadMonitors();
            }
        }

        internal MPresenceMonitor PresenceMonitor => _presenceMonitor;

        internal MLineMonitor LineMonitor => _lineMonitor;

        public bool HasPresenceMonitor => _presenceMonitor != null;

        /// <summary>
        /// The id is rebuilt on every read. Set the prefix before StartMonitoring; Unsubscribe must
        /// get the id that Subscribe got.
        /// </summary>
        public string SubscriberId => GetUniqueMonitorId();

        public string Extension
        {
            get => _extension;
            protected set
            {
                if (Set(ref _extension, value))
                    OnPropertyChanged(nameof(HavePrimaryExtension));
            }
        }

        public bool HavePrimaryExtension => !string.IsNullOrWhiteSpace(_extension);

        public IExtension ExtensionObj
        {
            get => _extensionObj;
            protected set => Set(ref _extensionObj, value);
        }

        public IDeviceClass FixedDevices { get; }

        public IDeviceClass MobileDevices { get; }

        public bool HaveMobileDevices
        {
            get => _haveMobileDevices;
            protected set => Set(ref _haveMobileDevices, value);
        }

        public bool SupportsDeviceClassForwarding { get; protected set; }

        public bool AllowSetDeviceForwarding { get; protected set; }

        public string DiversionCode
        {
            get => _diversionCode;
            protected set => SetState(ref _diversionCode, value);
        }

        public string DiversionMessage
        {
            get => _diversionMessage;
            protected set => Set(ref _diversionMessage, value);
        }

        public string PresenceDescription
        {
            get => _presenceDescription;
            protected set => Set(ref _presenceDescription, value);
        }

        public PresenceStatus PresenceStatus
        {
            get => _presenceStatus;
            protected set => SetState(ref _presenceStatus, value);
        }

        public SPLineState AggregatedLineState
        {
            get => _aggregatedLineState;
            protected set
            {
                if (SetState(ref _aggregatedLineState, value))
                    OnPropertyChanged(nameof(LineStateInformation));
            }
        }

        public string LineStateInformation => _aggregatedLineState.ToString();

        public Uri UnconditionalForwardDestination
        {
            get => _unconditionalForwardDestination;
            protected set => SetState(ref _unconditionalForwardDestination, value);
        }

        /// <summary>
        /// Diverted by an activity (a diversion code) or by an unconditional forward.
        /// </summary>
        public bool IsDiverted => !string.IsNullOrEmpty(_diversionCode) || _unconditionalForwardDestination != null;

        public bool HaveCall
        {
            get => _haveCall;
            protected set => Set(ref _haveCall, value);
        }

        public AggregatedAvailability Availability
        {
            get => _availability;
            protected set => SetState(ref _availability, value);
        }

        public bool IsBusy => _availability == AggregatedAvailability.Red;

        public bool IsFree => _availability == AggregatedAvailability.Green;

        public void SetMonitorPrefix(string prefix)
        {
            _monitorPrefix = prefix ?? "";
        }

        protected string GetUniqueMonitorId() => $"{_monitorPrefix}#{_instanceId}";

        /// <summary>
        /// Subscribes to the device monitor of the extension; the monitor arrives asynchronously.
        /// False when there is no extension or no monitor service.
        /// </summary>
        public bool StartMonitoring()
        {
            // A second call while monitoring, or while a subscription is pending, returns true
            // without subscribing again.
            if (_isMonitoring)
                return true;
            var address = _extension;
            var monitorService = ClientService.ClientContext?.MonitorService;
            if (string.IsNullOrWhiteSpace(address) || monitorService == null)
                return false;

            // The flag is set before the asynchronous subscribe. A StopMonitoring during the await
            // clears it, and SubscribeAsync then hands the monitor back instead of keeping it.
            _isMonitoring = true;
            SubscribeAsync(monitorService, address).Forget();
            return true;
        }

        private async Task SubscribeAsync(IMonitorService monitorService, string address)
        {
            try
            {
                var monitor = await monitorService.Subscribe(address, SubscriberId).ConfigureAwait(false);
                if (_isMonitoring)
                    Monitor = monitor;
                else
                    monitorService.Unsubscribe(address, SubscriberId);
            }
            catch (Exception ex)
            {
                // Cleared on failure, so a later StartMonitoring can try again.
                _isMonitoring = false;
                p_log.Error($"[{address}] Failed to start monitoring", ex);
            }
        }

        public bool StopMonitoring()
        {
            if (!_isMonitoring)
                return false;
            _isMonitoring = false;
            // While a subscription is still pending, Monitor is null and only the flag is cleared;
            // the pending SubscribeAsync then unsubscribes itself.
            if (Monitor != null)
            {
                // Uses the current Extension. It matches the subscribed address only if Extension
                // has not changed since StartMonitoring.
                ClientService.ClientContext?.MonitorService?.Unsubscribe(_extension, SubscriberId);
                Monitor = null;
            }
            return true;
        }

        private void OnMonitor_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(DeviceMonitor.PresenceMonitor) || e.PropertyName == nameof(DeviceMonitor.LineMonitor))
                ReadMonitors();
        }

        /// <summary>
        /// Takes the presence and line monitor the device monitor holds now, hooks their changes
        /// and refreshes the status from them.
        /// </summary>
        private void ReadMonitors()
        {
            var deviceMonitor = _monitor as DeviceMonitor;
            var presence = deviceMonitor?.PresenceMonitor;
            var line = deviceMonitor?.LineMonitor;

            // Replaced only when the instance differs. The old one is unhooked before the new one
            // is hooked, so one monitor never feeds this user twice.
            if (!ReferenceEquals(presence, _presenceMonitor))
            {
                if (_presenceMonitor != null) _presenceMonitor.PropertyChanged -= OnStatus_PropertyChanged;
                _presenceMonitor = presence;
                if (presence != null) presence.PropertyChanged += OnStatus_PropertyChanged;
                // Gets null when the presence monitor goes away.
                SetUcwaStatus(presence?.UcwaStatus);
                OnPropertyChanged(nameof(HasPresenceMonitor));
            }

            if (!ReferenceEquals(line, _lineMonitor))
            {
                if (_lineMonitor != null) _lineMonitor.PropertyChanged -= OnStatus_PropertyChanged;
                _lineMonitor = line;
                if (line != null) line.PropertyChanged += OnStatus_PropertyChanged;
            }

            // Recomputed on every read, even when neither monitor changed.
            UpdateAvailabilityStatus();
        }

        private void OnStatus_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is MPresenceMonitor presence && e.PropertyName == nameof(MPresenceMonitor.UcwaStatus))
                SetUcwaStatus(presence.UcwaStatus);
            // Any property change of either monitor recomputes the availability, not only status
            // changes.
            UpdateAvailabilityStatus();
        }

        /// <summary>
        /// Sets the device classes from the monitors, then lets the subclass compute the rest.
        /// </summary>
        protected void UpdateAvailabilityStatus()
        {
            var presence = _presenceMonitor;
            var line = _lineMonitor;
            var forwarding = presence?.DeviceClassForwarding ?? DeviceClassForwardingKind.None;
            // Any presence status other than Online counts as diverted.
            var diverted = presence != null && presence.Status != PresenceStatus.Online;

            // Without a line monitor the fixed state is left as it is. Diverted applies unless
            // forwarding goes to mobile devices only.
            if (FixedDevices.IsAvailable && line != null)
            {
                FixedDevices.State = line.AggregateLineState == SPLineState.Offline ? DeviceClassState.Offline
                    : diverted && forwarding != DeviceClassForwardingKind.Mobile ? DeviceClassState.Diverted
                    : DeviceClassState.Online;
            }
            // Mobile devices are updated only once their state is known. They are diverted only
            // for Mobile or All forwarding.
            if (MobileDevices.IsAvailable && MobileDevices.State != DeviceClassState.Unknown && presence != null)
            {
                MobileDevices.State = diverted && (forwarding == DeviceClassForwardingKind.Mobile || forwarding == DeviceClassForwardingKind.All)
                    ? DeviceClassState.Diverted : DeviceClassState.Online;
            }

            // The subclass runs after both device classes are set, so it sees their new states.
            OnAvailabilityStatusUpdated();
        }

        protected abstract void OnAvailabilityStatusUpdated();

        /// <summary>
        /// Builds PresenceDescription from the time the presence ends.
        /// </summary>
        protected virtual void OnComposePresenceDescription(DateTime date)
        {
            PresenceDescription = FriendlyTime.FriendlyDateTimeFromDate("", date, false);
        }

        /// <summary>
        /// Takes the chat-app status that comes with the presence monitor.
        /// </summary>
        protected virtual void SetUcwaStatus(MUcwaStatus ucwaStatusObject)
        {
        }

        /// <summary>
        /// Set for the values IsDiverted, IsBusy and IsFree are made from.
        /// </summary>
        private bool SetState<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // An unchanged value raises nothing. Otherwise the derived IsDiverted, IsBusy and
            // IsFree follow the property's own notification.
            if (!Set(ref field, value, propertyName)) return false;
            OnPropertyChanged(nameof(IsDiverted));
            OnPropertyChanged(nameof(IsBusy));
            OnPropertyChanged(nameof(IsFree));
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Monitoring is stopped before the device classes are disposed, so no monitor
                // change updates them afterwards.
                StopMonitoring();
                FixedDevices.Dispose();
                MobileDevices.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
