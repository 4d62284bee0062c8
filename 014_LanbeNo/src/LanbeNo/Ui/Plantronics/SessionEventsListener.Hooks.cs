using Welnolin;
using Interop.Plantronics;

namespace LanbeNo.Ui.Plantronics
{
    internal partial class SessionEventsListener
    {
        public SessionEventsListener(COMSession session, LogWriter log)
        {
            _log = log["Session Events Listener: "];
            _session = session;

            // A session without call events gets no hooks. _callEvents then stays null and Dispose
            // has nothing to remove.
            _callEvents = session as ICOMCallEvents_Event;
            if (_callEvents != null)
            {
                _callEvents.onCallRequested += OnCallRequested;
                _callEvents.onCallStateChanged += OnCallStateChanged;
            }

            PrintSessionInfo();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;

            if (disposing && _callEvents != null)
            {
                _callEvents.onCallRequested -= OnCallRequested;
                _callEvents.onCallStateChanged -= OnCallStateChanged;
                _callEvents = null;
            }
            _disposed = true;
        }
    }
}
