/*
 * Provides wallboard monitoring: GetSensors fills a caller's list with the sensor names the server
 * reports, and StartMonitor asks the server to monitor one sensor and returns the resulting
 * monitor. Monitors are kept in a dictionary keyed by monitor id, which StartMonitor and
 * NotificationReceived share. Both create an entry through GetMonitor when the id is new. Each
 * monitor's PropertyChanged is watched, and a monitor is dropped from the dictionary once its
 * State becomes Disposed, so a later notification for that id creates a fresh one.
 */
using Welnolin.LanbeNo.Connections;
using Welnolin.LanbeNo.Schema.Wallboard;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Welnolin.LanbeNo.Wallboard
{
    /// <summary>
    /// Represents a WBModule for LanbeNo.
    /// </summary>
    public sealed class WBModule : WPModule
    {
        /// <summary>
        /// A constant representing the WBModule name.
        /// </summary>
        public const string NAME = "WBModule";

        /// <summary>
        /// Guarded by locking on the dictionary itself, because additions and the removal on
        /// disposal can happen on different threads.
        /// </summary>
        private readonly IDictionary<string, WBMonitor> m_Monitors = new Dictionary<string, WBMonitor>();

        /// <summary>
        /// Occurs when a monitor is created.
        /// </summary>
        [TODO]
        public event Action<WBMonitor> MonitorCreated;

        public override string ModuleName { get { return NAME; } }

        internal WBModule(LogWriter log, WPContext cx) : base(log, cx)
        {
        }

        /// <summary>
        /// Gets the sensors that are available for monitoring.
        /// </summary>
        /// <param name="list">The list that receives the sensors.</param>
        /// <returns>The result of the request.</returns>
        public async Task<WPResult> GetSensors(List<WBSensor> list)
        {
            Constraints.NotNull(list, nameof(list));

            // The list is cleared before the request, so on failure the caller gets an empty list
            // rather than stale entries.
            list.Clear();
            var request = new WPWallboardSensorListRequest();

            SendResult<WPWallboardSensorListResponse> sr = await Context.Connection.SendAsync<WPWallboardSensorListResponse>(this, request).SuppressContextFlow();

            if (sr.Result)
            {
                string[][] o = sr.Response.Sensors;

                if (o != null)
                {
                    for (int i = 0, iC = o.Length; i < iC; i++)
                    {
                        // Each sensor row is an array of strings, and only its first element is
                        // used as the sensor name.
                        string name = o[i][0];
                        list.Add(new WBSensor(name));
                    }
                }
            }

            return sr.Result;
        }

        /// <summary>
        /// Starts monitoring the sensor.
        /// </summary>
        /// <param name="sensor">The sensor.</param>
        /// <returns>The result of the request and the monitor.</returns>
        public async Task<KeyValuePair<WPResult, WBMonitor>> StartMonitor(WBSensor sensor)
        {
            Constraints.NotNull(sensor, nameof(sensor));

            var request = new WPWallboardMonitorStartRequest()
            {
                SensorName = sensor.SensorName,
            };

            SendResult<WPWallboardMonitorStartResponse> sr = await Context.Connection.SendAsync<WPWallboardMonitorStartResponse>(this, request).SuppressContextFlow();
            WBMonitor m = null;

            if (sr.Result)
            {
                var r = sr.Response;

                // Reuses the monitor if a notification for this id already created it, otherwise
                // makes and registers a new one.
                m = GetMonitor(r.SensorName, r.MonitorId);

                WBMonitorState state;
                // An unrecognised state string leaves the monitor's State unchanged, but
                // CurrentValue is still updated.
                if (Enum.TryParse(r.State, out state))
                    m.State = state;
                m.CurrentValue = r.CurrentValue;
            }

            return new KeyValuePair<WPResult, WBMonitor>(sr.Result, m);
        }

        internal void NotificationReceived(WPWallboardNotification notification)
        {
            WBMonitor m = GetMonitor(notification.SensorName, notification.MonitorId);

            if (m == null)
                return;

            WPWallboardMonitorChangedNotification mcn = notification as WPWallboardMonitorChangedNotification;

            if (mcn != null)
            {
                WBMonitorState state;

                // Unlike StartMonitor, an unknown state here is logged and the whole notification
                // is ignored, including its CurrentValue.
                if (!Enum.TryParse(mcn.State, out state))
                {
                    p_Log.Warn($"unknown monitor state: {mcn.State}");
                    return;
                }

                m.State = state;
                m.CurrentValue = mcn.CurrentValue;
            }
        }

        private WBMonitor GetMonitor(string sensorName, string monitorId)
        {
            WBMonitor m;

            bool created;

            lock (m_Monitors)
            {
                //disposal happens on a random thread, so make sure we don't generate the monitor while the notification is arriving meanwhile
                if (!(created = m_Monitors.TryGetValue(monitorId, out m)))
                {
                    m = new WBMonitor(p_Log[monitorId], p_Context, monitorId, sensorName);
                    m_Monitors.Add(monitorId, m);
                    m.PropertyChanged += Monitor_PropertyChanged;
                }
            }

            // created holds whether the id was already present, so the event fires only for a
            // newly made monitor. It fires outside the lock, so handlers do not run while the lock
            // is held.
            if (!created)
                InvokeMonitorCreated(m);

            return m;
        }

        private void InvokeMonitorCreated(WBMonitor monitor)
        {
            Action<WBMonitor> m = MonitorCreated;
            if (m != null)
                m(monitor);
        }

        private void Monitor_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(WBMonitor.State))
            {
                WBMonitor m = (WBMonitor)sender;
                if (m.State == WBMonitorState.Disposed)
                    lock (m_Monitors)
                        m_Monitors.Remove(m.MonitorId);
            }
        }
    }
}
