/*
 * Turns device added and removed notifications from a headset session manager into the
 * application's own device state events, and logs call state changes. OnDeviceStateChanged maps
 * each COM device state to Added, Removed or Unknown, and SendDeviceStateEvent raises
 * DeviceStateEvents for any subscribers. The event is raised whatever the log level; only the
 * logging depends on verbose output.
 */
using System;
using Welnolin;
using Interop.Plantronics;
using LanbeNo.Ui.Plantronics.Defenitions;
using LanbeNo.Ui.Plantronics.Events;

namespace LanbeNo.Ui.Plantronics
{
    internal partial class SessionManagerEventsListener : IDisposable
    {
        LogWriter _log;
        /// <summary>
        /// Subscribers get every device change, including Unknown for states other than added or
        /// removed.
        /// </summary>
        public event EventHandler<PlantronicsDeviceStateEventArgs> DeviceStateEvents;
        private readonly ICOMSessionManagerEvents_Event _sessionManagerEvents;
        private bool _disposed;

        private void SendDeviceStateEvent(PlantronicsDeviceStateEventArgs e, object sender = null)
        {
            // A null argument raises nothing, and with no subscribers the null-conditional Invoke
            // does nothing.
            if (e != null)
            {
                if (_log.IsVerboseEnabled) _log.Verbose($"Sending Device State Event.  State:{e.State}");
                // The listener is reported as sender unless a caller passes one; every call in
                // this file uses the default, so the sender is always this.
                DeviceStateEvents?.Invoke(sender ?? this, e);
            }
        }
        private void OnCallStateChanged(COMCallEventArgs callEventArgs)
        {
            // All four call fields go into a single verbose line, and only when verbose logging is
            // on.
            if ((callEventArgs != null) && _log.IsVerboseEnabled)
            {
                _log.Verbose("Session Manager event: call state changed: " +
                                "CallState: [" + callEventArgs.CallState + "], " +
                                "DeviceEventKind: [" + callEventArgs.DeviceEventKind + "], " +
                                "CallSource: [" + callEventArgs.CallSource + "], " +
                                "CallerIdentity: [" + callEventArgs.CallerIdentity + "]");
            }
        }

        private void OnDeviceStateChanged(COMStateDeviceEventArgs deviceEventArgs)
        {
            // A null argument returns early, so neither a log line nor an event is produced.
            if (deviceEventArgs == null)
                return;

            if (_log.IsVerboseEnabled)
                _log.Verbose("Session Manager event: device state changed: " + deviceEventArgs.DeviceState);

            switch (deviceEventArgs.DeviceState)
            {
                case DeviceChangeState.DeviceState_Added:
                    SendDeviceStateEvent(new PlantronicsDeviceStateEventArgs(PlantronicsDeviceState.Added));
                    break;
                case DeviceChangeState.DeviceState_Removed:
                    SendDeviceStateEvent(new PlantronicsDeviceStateEventArgs(PlantronicsDeviceState.Removed));
                    break;
                // Any state other than added or removed still raises an event, as Unknown, so
                // subscribers are told of every change.
                default:
                    SendDeviceStateEvent(new PlantronicsDeviceStateEventArgs(PlantronicsDeviceState.Unknown));
                    break;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            // Finalization is suppressed because cleanup has already been done explicitly.
            GC.SuppressFinalize(this);
        }
    }
}
