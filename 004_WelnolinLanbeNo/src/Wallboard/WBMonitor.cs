/*
 * Holds one monitor's id, sensor name, current value and state, and raises PropertyChanged only
 * when the value or state actually changes; both setters are internal, so updates come from inside
 * the assembly. Disposing moves the state to Disposed, which sends a last notification, drops
 * every subscriber, and then starts a stop request. StopAsync sends that request for this
 * MonitorId through the context's connection and returns the response's result.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Welnolin.LanbeNo.Schema.Wallboard;

namespace Welnolin.LanbeNo.Wallboard
{
    /// <summary>
    /// Representation of an monitor.
    /// </summary>
    public sealed class WBMonitor : INotifyPropertyChanged, IDisposable
    {
        public readonly string MonitorId;
        public readonly string SensorName;
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Assigning the same value returns early, so repeated updates raise no event.
        /// </summary>
        public decimal CurrentValue { get { return m_currentValue; } internal set { if (m_currentValue == value) { return; } m_currentValue = value; InvokePropertyChanged(nameof(CurrentValue)); } }
        /// <summary>
        /// Subscribers are told about Disposed first, then the event is cleared, so no later change
        /// reaches them.
        /// </summary>
        public WBMonitorState State { get { return m_state; } internal set { if (m_state == value) { return; } m_state = value; InvokePropertyChanged(nameof(State)); if (m_state == WBMonitorState.Disposed) { PropertyChanged = null; } } }
        internal WBMonitor(LogWriter log, WPContext cx, string monitorId, string sensorName)
        {
            Constraints.NotNull(log, nameof(log));
            Constraints.NotNull(cx, nameof(cx));
            Constraints.NotNullOrEmpty(monitorId, nameof(monitorId));
            Constraints.NotNullOrEmpty(sensorName, nameof(sensorName));
            m_Log = log;
            m_Context = cx;
            MonitorId = monitorId;
            SensorName = sensorName;
        }
        private readonly WPContext m_Context;
        private decimal m_currentValue;
        private readonly LogWriter m_Log;
        private WBMonitorState m_state;
        /// <inheritdoc/>
        public void Dispose()
        {
            m_Log.Verbose("Dispose()");
            // A second Dispose finds the state already Disposed and sends no further stop request.
            if(m_state != WBMonitorState.Disposed)
            {
                State = WBMonitorState.Disposed;
                // The stop task is not awaited, so Dispose returns before any response arrives.
                StopAsync().Forget();
            }
        }
        /// <summary>
        /// Stops the monitor.
        /// </summary>
        public async Task<WPResult> StopAsync()
        {
            m_Log.Verbose("StopAsync()");
            var request = new WPWallboardMonitorStopRequest()
            {
                MonitorId = MonitorId
            };
            return (await m_Context.Connection.SendAsync<WPWallboardMonitorStopResponse>(this, request).SuppressContextFlow()).Result;
        }
        /// <inheritdoc />
        public override string ToString()
        {
            return MonitorId;
        }
        /// <summary>
        /// Notifies a change in a property, which invokes event handlers.
        /// </summary>
        private void InvokePropertyChanged(string propertyName)
        {
            // The local copy keeps the null check and the call on the same delegate, even if
            // PropertyChanged is cleared in between.
            var handler = PropertyChanged;
            if (handler == null)
            {
                return;
            }
            handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
