using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Welnolin;
using LanbeNo.Ui.Infrastructure;

namespace LanbeNo.Ui.Services
{
    /// <summary>
    /// One DeviceMonitor per address, started on the current session at the first subscription and
    /// stopped when its last subscriber leaves.
    /// </summary>
    public sealed class MonitorService : IMonitorService
    {
        private readonly Dictionary<string, DeviceMonitor> _monitors = new Dictionary<string, DeviceMonitor>();
        private readonly LogWriter _log;

        public MonitorService()
        {
            _log = Platform.Current.GetLogWriter(LanbeNoPlatformSettings.Logs.Monitor)[nameof(MonitorService)];
        }

        public async Task<IDeviceMonitor> Subscribe(string address, string subscriberId)
        {
            // Empty or whitespace addresses also throw, while Unsubscribe returns quietly, but
            // only on null.
            if (string.IsNullOrWhiteSpace(address))
                throw new ArgumentNullException(nameof(address));

            DeviceMonitor monitor;
            // Lookup, add and subscriber registration share the lock, so a concurrent Unsubscribe
            // cannot remove the monitor between them.
            lock (_monitors)
            {
                if (!_monitors.TryGetValue(address, out monitor))
                {
                    monitor = new DeviceMonitor(address);
                    _monitors.Add(address, monitor);
                }
                monitor.RegisterSubscriber(subscriberId);
            }

            if (_log.IsVerboseEnabled)
                _log.Verbose($"Subscribe({address}, {subscriberId})");

            // StartAsync runs outside the lock and on every subscription, not only the one that
            // created the monitor. Without a client context it gets null.
            await monitor.StartAsync(ClientService.ClientContext?.Context).ConfigureAwait(false);
            return monitor;
        }

        public void Unsubscribe(string address, string subscriberId)
        {
            if (address == null)
                return;

            DeviceMonitor monitor;
            lock (_monitors)
            {
                if (!_monitors.TryGetValue(address, out monitor))
                    return;
                monitor.UnRegisterSubscriber(subscriberId);
                // The monitor stays while any subscriber remains.
                if (monitor.Subscribers.Any())
                    return;
                _monitors.Remove(address);
            }

            if (_log.IsVerboseEnabled)
                _log.Verbose($"Unsubscribe({address}, {subscriberId}): last subscriber, stopping");
            // Disposed outside the lock, after it has left the dictionary, so a new Subscribe
            // creates a fresh monitor.
            monitor.Dispose();
        }

        public void Clear()
        {
            DeviceMonitor[] monitors;
            lock (_monitors)
            {
                // A snapshot is taken and the dictionary emptied under the lock. Disposal runs
                // outside it.
                monitors = _monitors.Values.ToArray();
                _monitors.Clear();
            }

            foreach (var monitor in monitors)
                monitor.Dispose();
        }
    }
}
