using Welnolin;
using Interop.Plantronics;

namespace LanbeNo.Ui.Plantronics
{
    internal partial class SessionManagerEventsListener
    {
        public SessionManagerEventsListener(ICOMSessionManager sessionManager, LogWriter log)
        {
            _log = log["Session Manager Events Listener: "];

            // A manager without events is still accepted. Device state changes reach every
            // manager, while call state changes come only from sessions registered on this one.
            _sessionManagerEvents = sessionManager as ICOMSessionManagerEvents_Event;
            if (_sessionManagerEvents != null)
            {
                _sessionManagerEvents.onDeviceStateChanged += OnDeviceStateChanged;
                _sessionManagerEvents.onCallStateChanged += OnCallStateChanged;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;

            if (disposing)
            {
                if (_sessionManagerEvents != null)
                {
                    _sessionManagerEvents.onDeviceStateChanged -= OnDeviceStateChanged;
                    _sessionManagerEvents.onCallStateChanged -= OnCallStateChanged;
                }
                // Clearing the event drops the references to its subscribers.
                DeviceStateEvents = null;
            }
            _disposed = true;
        }
    }
}
